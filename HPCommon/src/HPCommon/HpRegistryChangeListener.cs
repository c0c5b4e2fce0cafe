/*
 * Declares a parameterless config-changed delegate and a flags enum whose power-of-two values
 * combine into registry change filters.
 */
using Microsoft.Win32;
using System;
using System.Windows.Forms;

namespace HPCommon
{
    #region Event Handlers and Delegates
    public delegate void ConfigChangedDelegate();
    #endregion

    #region enums
    [FlagsAttribute()]
    public enum RegChangeNotifyFilter
    {
        Key = 1,
        Attribute = 2,
        Value = 4,
        Security = 8
    }
    #endregion
}
