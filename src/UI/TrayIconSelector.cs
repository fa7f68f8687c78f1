/*
 * Maps a flag and an icon kind to a resource icon: for Availability the flag picks scanner
 * available or not; otherwise false gives the not-configured icon and true the
 * scanner-not-available one.
 */
using System.Drawing;
using ElriZa.Properties;

namespace ElriZa.UI
{
    public static class TrayIconSelector
    {
        public static Icon GetIcon(bool value, IconType type)
        {
            if (type == IconType.Availability)
            {
                if (!value)
                {
                    return Resources.scanner_not_available;
                }

                return Resources.scanner_available;
            }
            
            if (!value)
            {
                return Resources.app_not_configured;
            }

            return Resources.scanner_not_available;
        }
    }
}
