/*
 * Contract for objects that are handed a configuration change event.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace HPCommon
{
    public interface IConfigChangeListener
    {
        void ConfigChanged(ConfigChangeEvent ce);
    }
}
