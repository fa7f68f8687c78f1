/*
 * Serial device variant that opens its port once and reports availability once. It publishes every
 * non-empty chunk of buffered text as ComDeviceRecievedMessage. It has no line ending and no timer
 * that reopens the port.
 */
using System;
using System.IO.Ports;
using ElriZa.Messages;

namespace ElriZa.Core.Com
{
    public class ComDeviceTestMode : BaseComDevice
    {
        public ComDeviceTestMode(string port, int baudRate, Parity parity, StopBits stopBits, int dataBits)
            : base(port, baudRate, parity, stopBits, dataBits)
        {
            _ = CreateComDevice();

            // Уведомляем подписчиков о состоянии устройства
            App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, !(device is null) && IsOpen));
        }

        /// <summary>
        /// Обработка события получения данных из сканера
        /// </summary>
        protected override void OnDataRecieved(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            var recievedPort = (System.IO.Ports.SerialPort)sender;
            var recieved = string.Empty;

            try
            {
                // Reads all text buffered at this moment, so one scan may arrive split across
                // several messages.
                recieved = recievedPort.ReadExisting();
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при чтении данных");
            }

            if (string.IsNullOrEmpty(recieved) == false)
            {
                App.MessageHub.Publish(new ComDeviceRecievedMessage(this, recieved));
            }
        }
    }
}
