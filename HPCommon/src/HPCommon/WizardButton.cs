/*
 * Flags combined and passed to SetWizardButtons to choose which wizard buttons are enabled or
 * shown.
 */
using System;
using System.Windows.Forms;

namespace HPCommon
{
    // Wizard flags combo values
    [Flags]
    public enum WizardButton {
        Back = 0x00000001,
        Next = 0x00000002,
        Finish = 0x00000004,
        DisabledFinish = 0x00000008,
        DisabledCancel = 0x00000010
    }
}
