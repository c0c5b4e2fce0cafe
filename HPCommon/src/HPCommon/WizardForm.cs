/*
 * Forms a base dialog for multi-page wizards: WizardPage controls added to it are collected in
 * order and shown one at a time above the separator. Back and Next ask the current page for a
 * target, where NextPage means the neighboring page, NoPageChange stays put, and any other string
 * picks the page with that name. ActivatePage lets the old page refuse to be left and the new page
 * refuse activation before swapping visibility. Finish sets OK only if the page accepts both
 * finishing and deactivation.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using HPCommon;

namespace HPCommon
{
    public class WizardForm : Form
    {
        protected HPButton m_backButton;
        protected HPButton m_nextButton;
        protected HPButton m_cancelButton;
        protected HPButton m_finishButton;
        protected System.Windows.Forms.GroupBox m_separator;
        public const string NextPage = "";
        /// <summary>
        /// In the switch statements null and the empty NextPage are separate cases; null keeps the
        /// current page.
        /// </summary>
        public const string     NoPageChange = null;

        private System.Collections.ArrayList m_pages = new System.Collections.ArrayList();
        /// <summary>
        /// Stays -1 until the first WizardPage is added, then becomes 0; it indexes m_pages.
        /// </summary>
        private int m_selectedIndex = -1;

        #region Windows Form Designer generated code
        public WizardForm()
        {
            InitializeComponent();
            // Finish sits over Next; SetWizardButtons shows exactly one of them.
            this.m_finishButton.Location = this.m_nextButton.Location;
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WizardForm));
            this.m_backButton = new HPCommon.HPButton();
            this.m_nextButton = new HPCommon.HPButton();
            this.m_cancelButton = new HPCommon.HPButton();
            this.m_finishButton = new HPCommon.HPButton();
            this.m_separator = new System.Windows.Forms.GroupBox();
            this.SuspendLayout();
            // 
            // m_backButton
            // 
            resources.ApplyResources(this.m_backButton, "m_backButton");
            this.m_backButton.CausesValidation = false;
            this.m_backButton.Name = "m_backButton";
            this.m_backButton.Click += new System.EventHandler(this.OnClickBack);
            // 
            // m_nextButton
            // 
            resources.ApplyResources(this.m_nextButton, "m_nextButton");
            this.m_nextButton.Name = "m_nextButton";
            this.m_nextButton.Click += new System.EventHandler(this.OnClickNext);
            // 
            // m_cancelButton
            // 
            resources.ApplyResources(this.m_cancelButton, "m_cancelButton");
            this.m_cancelButton.CausesValidation = false;
            this.m_cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.m_cancelButton.Name = "m_cancelButton";
            this.m_cancelButton.Click += new System.EventHandler(this.OnClickCancel);
            // 
            // m_finishButton
            // 
            resources.ApplyResources(this.m_finishButton, "m_finishButton");
            this.m_finishButton.Name = "m_finishButton";
            this.m_finishButton.Click += new System.EventHandler(this.OnClickFinish);
            // 
            // m_separator
            // 
            resources.ApplyResources(this.m_separator, "m_separator");
            this.m_separator.Name = "m_separator";
            this.m_separator.TabStop = false;
            // 
            // $this
            // 
            resources.ApplyResources(this, "$this");
            this.AcceptButton = this.m_nextButton;
            this.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.CancelButton = this.m_cancelButton;
            this.Controls.Add(this.m_backButton);
            this.Controls.Add(this.m_nextButton);
            this.Controls.Add(this.m_cancelButton);
            this.Controls.Add(this.m_finishButton);
            this.Controls.Add(this.m_separator);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WizardForm";
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        
        
        #endregion
        

        private void ActivatePage(int newIndex) {
            if (newIndex < 0 || newIndex >= m_pages.Count) {
                throw new ArgumentOutOfRangeException();
            }
            WizardPage       oldPage = null;
            // Leaving is checked only when a different page is already selected, so the first
            // activation and re-activating the current page skip OnKillActive.
            if (m_selectedIndex != -1 && m_selectedIndex != newIndex) {
                // We are switching pages, so we need to deactivate
                // the old page first.
                oldPage = (WizardPage) m_pages[m_selectedIndex];
                if (!oldPage.OnKillActive()) {
                    return;
                }
            }
            // Tell the new page to become active
            WizardPage newPage = (WizardPage) m_pages[newIndex];
            // If the new page refuses, the old page has already accepted OnKillActive but stays
            // selected and visible.
            if (!newPage.OnSetActive()) {
                return;
            }
            m_selectedIndex = newIndex;
            if (oldPage != null) {
                oldPage.Visible = false;
            }
            newPage.Visible = true;
            // The default control should receive the focus
            newPage.Focus();
        }

        private void OnClickBack(object sender, EventArgs e) {
            if (m_selectedIndex != -1) {
                String pageName = ((WizardPage)m_pages[m_selectedIndex]).OnWizardBack();
                switch (pageName) {
                    // On the first page NextPage does nothing.
                    case NextPage:
                        // Go to the previous page in the list
                        if (m_selectedIndex - 1 >= 0) {
                            ActivatePage(m_selectedIndex - 1);
                        }                        
                        break;
                    case NoPageChange:
                        // Don't change pages
                        break;
                    // Every page with a matching name is activated in turn, so with duplicates the
                    // last one that accepts ends up shown; no match changes nothing.
                    default:
                        // Go to the internal page corresponding to pageName
                        foreach (WizardPage page in m_pages) {
                            if (page.Name == pageName) {
                                ActivatePage(m_pages.IndexOf(page));
                            }
                        }
                        break;
                }
            }
        }

        private void OnClickCancel(object sender, EventArgs e) {
            // Setting DialogResult closes the form when it is shown modally.
            DialogResult = DialogResult.Cancel;
        }

        private void OnClickFinish(object sender, EventArgs e) {
            if (m_selectedIndex != -1) {
                WizardPage page = ((WizardPage)m_pages[m_selectedIndex]);
                // OnKillActive runs only after OnWizardFinish succeeds, and either can keep the
                // dialog open.
                if(page.OnWizardFinish() && page.OnKillActive())
                    DialogResult = DialogResult.OK;
                
            }
        }

        private void OnClickNext(object sender, EventArgs e) {
            if (m_selectedIndex != -1) {
                String pageName = ((WizardPage)m_pages[m_selectedIndex]).OnWizardNext();
                switch (pageName) {
                    case NextPage:
                        // Go to the next page in the list
                        if (m_selectedIndex + 1 < m_pages.Count) {
                            ActivatePage(m_selectedIndex + 1);
                        }
                        break;
                    case NoPageChange:
                        // Don't change pages
                        break;
                    default:
                        // Go to the internal page corresponding to pageName
                        foreach (WizardPage page in m_pages) {
                            if (page.Name == pageName) {
                                ActivatePage(m_pages.IndexOf(page));
                            }
                        }
                        break;
                }
            }
        }

        protected override void OnControlAdded(ControlEventArgs e) {
            base.OnControlAdded(e);
            // Only WizardPage controls join the sequence, in the order they are added; each is
            // hidden and sized to the form's width and the height above the separator as they are
            // at that moment.
            WizardPage wizPage = e.Control as WizardPage;
            if (wizPage != null) {
                wizPage.Visible = false;
                wizPage.Location = new System.Drawing.Point(0,0);
                wizPage.Size = new System.Drawing.Size(Width, m_separator.Location.Y);
                m_pages.Add(wizPage);
                if (m_selectedIndex == -1) {
                    // The first page is selected without being activated; OnLoad activates it.
                    m_selectedIndex = 0;
                }
            }
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            if (m_pages.Count > 0) {
                // Index 0 is already selected, so no OnKillActive is called here.
                ActivatePage(0);
            }
        }

        public void SetFinishText(string text) {
            m_finishButton.Text = text;
        }

        /// <summary>
        /// E.g. Back|Next enables both and shows Next; Back|Finish hides Next and shows an enabled
        /// Finish; DisabledFinish alone hides Next and shows a disabled Finish; DisabledCancel
        /// disables Cancel.
        /// </summary>
        public void SetWizardButtons(WizardButton flags) {
            m_backButton.Enabled = (flags & WizardButton.Back) == WizardButton.Back;
            m_nextButton.Enabled = (flags & WizardButton.Next) == WizardButton.Next;
            m_nextButton.Visible = (flags & WizardButton.Finish) == 0 && (flags & WizardButton.DisabledFinish) == 0;
            m_finishButton.Enabled = (flags & WizardButton.DisabledFinish) == 0;
            m_finishButton.Visible = (flags & WizardButton.Finish) == WizardButton.Finish || (flags & WizardButton.DisabledFinish) == WizardButton.DisabledFinish;
            m_cancelButton.Enabled = (flags & WizardButton.DisabledCancel) == 0;
            // Enter goes to whichever of Finish and Next is visible.
            AcceptButton = m_finishButton.Visible ? m_finishButton : m_nextButton;
        }
    }

}
