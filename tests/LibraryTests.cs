/*
 * Tests the wizard form's page navigation, the host command queue, the console proxy,
 * config-change listeners, disk lookup and disk-status names, RunCommand, and WHSNotification
 * reposting. The queue, proxy and notification results are read from Console output. Two tests
 * redirect Console.Out and restore it in finally blocks, which depends on test parallelization
 * being off.
 */
using System;
using System.IO;
using System.Windows.Forms;
using HPCommon;
using HPCommon.Messaging;
using Microsoft.HomeServer.SDK.Interop.v1;
using RalsaVan;
using WHSConsoleService;
using Xunit;

namespace Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// OnWizardNext returns the name of the page to show next, or WizardForm.NextPage /
        /// NoPageChange. OnKillActive returning false keeps the current page on screen.
        /// </summary>
        private class Page : WizardPage
        {
            public string Next = WizardForm.NextPage;
            public bool MayLeave = true;
            public override string OnWizardNext() { return Next; }
            public override bool OnKillActive() { return MayLeave; }
        }

        /// <summary>
        /// Reaches the form's protected buttons so that the test can click them.
        /// </summary>
        private class Wizard : WizardForm
        {
            public void Click(string button)
            {
                HPButton b = button == "next" ? m_nextButton : button == "back" ? m_backButton : m_finishButton;
                b.PerformClick();
            }

            /// <summary>
            /// Finish is in use only when it is visible and enabled while Next is hidden.
            /// </summary>
            public bool FinishShown { get { return m_finishButton.Visible && m_finishButton.Enabled && !m_nextButton.Visible; } }
        }

        [Fact]
        public void WizardFollowsItsPages()
        {
            // The page names are what OnWizardNext returns to jump to a page.
            Page first = new Page { Name = "first" }, second = new Page { Name = "second" }, third = new Page { Name = "third" };
            using (Wizard wizard = new Wizard())
            {
                wizard.Controls.Add(first);
                wizard.Controls.Add(second);
                wizard.Controls.Add(third);
                // The first page added is shown first, and the wizard sizes it to a height of 310.
                wizard.Show();
                Assert.Equal("Wizard", wizard.Text);
                Assert.True(first.Visible && !second.Visible);
                Assert.Equal(310, first.Height);

                wizard.Click("next");
                Assert.True(second.Visible && !first.Visible);
                wizard.Click("back");
                Assert.True(first.Visible && !second.Visible);

                // NoPageChange keeps the first page on screen.
                first.Next = WizardForm.NoPageChange;
                wizard.Click("next");
                Assert.True(first.Visible);
                // Naming "third" jumps straight there, skipping second.
                first.Next = "third";
                wizard.Click("next");
                Assert.True(third.Visible && !first.Visible);
                // While the third page refuses to lose focus, Back leaves it visible and second
                // stays hidden.
                third.MayLeave = false;
                wizard.Click("back");
                Assert.True(third.Visible && !second.Visible);
                third.MayLeave = true;

                // With Back and Finish requested, Finish takes the place of Next.
                wizard.SetWizardButtons(WizardButton.Back | WizardButton.Finish);
                Assert.True(wizard.FinishShown);
                wizard.Click("finish");
                Assert.Equal(DialogResult.OK, wizard.DialogResult);
            }
        }

        [Fact]
        public void HostQueueAndConsoleProxyReceiveTheCalls()
        {
            HostServices.Program.Start();
            Guid tab = Guid.NewGuid();
            StringWriter printed = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(printed);
            try
            {
                ServerCommand cmd = new ServerCommand();
                cmd.TargetApp = "backup";
                cmd.Command = "start";
                cmd.Parameters.Add("share", "Photos");
                // Commands are queued by name. Each one is handed out once, and only to its own
                // name: "b" gets nothing, and a second read for "a" gets null.
                CommandQueue queue = new CommandQueue();
                queue.CreateCommand("a", cmd);
                Assert.Null(queue.GetNextCommand("b"));
                ServerCommand next = queue.GetNextCommand("a");
                Assert.Equal("backup", next.TargetApp);
                Assert.Equal("start", next.Command);
                Assert.Equal("Photos", next.Parameters["share"]);
                Assert.Null(queue.GetNextCommand("a"));

                WHSConsole proxy = new WHSConsole();
                proxy.OpenUrl("http://127.0.0.1:8090/");
                proxy.OpenHelp("help.chm", "topic-1");
                proxy.OpenSettings(tab);
                proxy.OpenTab(tab);
                proxy.EnableSettingsApply();
                proxy.ExitConsole();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Removing \r lets Windows line endings compare against the "\n" used below.
            string calls = printed.ToString().Replace("\r", "");
            foreach (string call in new[] { "[command queue] a <- start", "[console] OpenUrl http://127.0.0.1:8090/",
                "[console] OpenHelp help.chm topic-1", "[console] OpenSettings " + tab, "[console] OpenTab " + tab,
                "[console] EnableSettingsApply", "[console] ExitConsole" })
            {
                Assert.Contains(call + "\n", calls);
            }
        }
    
        /// <summary>
        /// Keeps the last event it was given, or null when none arrived.
        /// </summary>
        private class Listener : IConfigChangeListener
        {
            public ConfigChangeEvent Received;
            public void ConfigChanged(ConfigChangeEvent ce) { Received = ce; }
        }

        [Fact]
        public void ConfigChangeReachesRegisteredListeners()
        {
            Listener registered = new Listener(), other = new Listener();
            // ConfigChangeSource is static, so this listener stays registered after the test ends.
            // Only registered listeners get the event.
            ConfigChangeSource.AddListener(registered);
            ConfigChangeSource.FireEvent("IniFileWatcher");
            Assert.Equal("IniFileWatcher", registered.Received.Source);
            Assert.Null(other.Received);
        }

        [Fact]
        public void DisksAreFoundByNameAndStatusNamesMapped()
        {
            // In the home server stub, disks are this machine's drives, so the root of the current
            // directory is a known disk name.
            string root = Path.GetPathRoot(Environment.CurrentDirectory);
            Assert.Equal(root, Utils.GetDiskInfo(root).SystemName);
            Assert.Null(Utils.GetDiskInfo("no such disk"));
            // Names match case-insensitively. An unknown name such as "Offline" gives Unknown, and
            // null throws.
            Assert.Equal(WHSDiskStatus.Online, Utils.StringToWHSDiskStatus("ONLINE"));
            Assert.Equal(WHSDiskStatus.FormatPending, Utils.StringToWHSDiskStatus("formatpending"));
            Assert.Equal(WHSDiskStatus.RemovePending, Utils.StringToWHSDiskStatus("RemovePending"));
            Assert.Equal(WHSDiskStatus.CopyFailed, Utils.StringToWHSDiskStatus("copyFailed"));
            Assert.Equal(WHSDiskStatus.Unknown, Utils.StringToWHSDiskStatus("Offline"));
            Assert.Throws<NullReferenceException>(() => Utils.StringToWHSDiskStatus(null));

            string marker = Path.Combine(Path.GetTempPath(), "ran-" + Guid.NewGuid().ToString("N"));
            // The marker exists right after the call even though the command sleeps first, which
            // shows that passing true waits for the command to exit. The command runs through
            // /bin/sh.
            Utils.RunCommand("/bin/sh", "-c \"sleep 1; touch " + marker + "\"", true);
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void NotificationIsRepostedOnlyWhileAddedAndChanged()
        {
            StringWriter printed = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(printed);
            try
            {
                WHSInfoClass whs = new WHSInfoClass();
                WHSNotification note = new WHSNotification("disk-full", "Disk full", "Free some space", WHS_Notification_Severity.WHS_WARNING);
                // Repost before Add prints nothing. Add posts once. Repost with nothing changed
                // prints nothing, but after the header changes it posts again. Once removed, a
                // changed header is not posted.
                note.Repost();
                note.Add(whs);
                note.Repost();
                note.Header = "Disk almost full";
                note.Repost();
                note.Remove();
                note.Header = "Disk full again";
                note.Repost();
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal(new[] {
                "[home server] notification disk-full posted (WHS_WARNING): Disk full - Free some space",
                "[home server] notification disk-full posted (WHS_WARNING): Disk almost full - Free some space",
                "[home server] notification disk-full removed" }, printed.ToString().Replace("\r", "").TrimEnd().Split('\n'));
        }
    }
}
