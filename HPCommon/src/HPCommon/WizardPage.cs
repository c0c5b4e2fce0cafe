using System.Windows.Forms;

namespace HPCommon
{
    /// <summary>
    /// One page of a WizardForm. The handlers return what WizardForm expects: true lets the page
    /// change go on, and a page name, WizardForm.NextPage or WizardForm.NoPageChange says where
    /// Next and Back lead.
    /// </summary>
    public class WizardPage : UserControl
    {
        public virtual bool OnSetActive()
        {
            return true;
        }

        public virtual bool OnKillActive()
        {
            return true;
        }

        public virtual string OnWizardNext()
        {
            return WizardForm.NextPage;
        }

        public virtual string OnWizardBack()
        {
            return WizardForm.NextPage;
        }

        public virtual bool OnWizardFinish()
        {
            return true;
        }
    }
}
