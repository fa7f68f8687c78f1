/*
 * Base for view models, giving them a PropertyChanged event raised by name through
 * RaisePropertyChanged.
 */
using System.ComponentModel;

namespace ElriZa.ViewModels
{
	public class BaseViewModel: INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		internal void RaisePropertyChanged(string prop)
		{
		    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
		}
	}
}
