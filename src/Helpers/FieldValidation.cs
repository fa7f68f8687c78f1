/*
 * Declares three attached boolean flags that can be set on any DependencyObject to mark it as
 * needing a valid IP address, TSPIoT port or receiver port. Each flag defaults to false, and its
 * Get/Set pair only reads or writes the stored value.
 */
using System.Windows;

namespace ElriZa.Helpers
{
	public static class FieldValidation
	{
		/// <summary>
		/// The metadata holds only the false default and no change callback, so setting the flag
		/// does nothing by itself. Other code must read it with GetRequireValidIp.
		/// </summary>
		public static readonly DependencyProperty RequireValidIpProperty = DependencyProperty.RegisterAttached("RequireValidIp", typeof(bool), typeof(FieldValidation), new PropertyMetadata(false));
		public static bool GetRequireValidIp(DependencyObject obj) { return (bool)obj.GetValue(RequireValidIpProperty); }
		public static void SetRequireValidIp(DependencyObject obj, bool value) { obj.SetValue(RequireValidIpProperty, value); }

		/// <summary>
		/// Same pattern as RequireValidIp: the flag has a false default and only stores the value.
		/// </summary>
		public static readonly DependencyProperty RequireValidTSPIoTPortProperty = DependencyProperty.RegisterAttached("RequireValidTSPIoTPort", typeof(bool), typeof(FieldValidation), new PropertyMetadata(false));
		public static bool GetRequireValidTSPIoTPort(DependencyObject obj) { return (bool)obj.GetValue(RequireValidTSPIoTPortProperty); }
		public static void SetRequireValidTSPIoTPort(DependencyObject obj, bool value) { obj.SetValue(RequireValidTSPIoTPortProperty, value); }

		public static readonly DependencyProperty RequireValidReceiverPortProperty = DependencyProperty.RegisterAttached("RequireValidReceiverPort", typeof(bool), typeof(FieldValidation), new PropertyMetadata(false));
		public static bool GetRequireValidReceiverPort(DependencyObject obj) { return (bool)obj.GetValue(RequireValidReceiverPortProperty); }
		public static void SetRequireValidReceiverPort(DependencyObject obj, bool value) { obj.SetValue(RequireValidReceiverPortProperty, value); }
	}
}
