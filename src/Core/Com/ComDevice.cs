/*
 * Serial scanner that opens its port at construction, then polls every five seconds. It closes the
 * port when the port name disappears and reopens it when it is back. Each received chunk is read
 * either whole or up to a configured line ending, and is published as ComDeviceRecievedMessage.
 */
using System;
using System.IO.Ports;
using System.Windows;
using System.Windows.Threading;
using ElriZa.Helpers;
using ElriZa.Messages;

namespace ElriZa.Core.Com
{
    public class ComDevice : BaseComDevice
    {
        /// <summary>
        /// Static, so all instances share one timer: each constructor replaces it, and Close stops
        /// whichever timer was created last.
        /// </summary>
        private static DispatcherTimer timer;
        /// <summary>
        /// Poll interval in seconds.
        /// </summary>
        private const int CkeckDelay = 5;
        /// <summary>
        /// Empty means every read takes all buffered text; otherwise each read stops at this
        /// string.
        /// </summary>
        private string lineEnding = string.Empty;

        public ComDevice(string port, int baudRate, Parity parity, StopBits stopBits, int dataBits, string lineEnding) : base(port, baudRate, parity, stopBits, dataBits)
        {
            // The ERROR or OK result is ignored; the availability message below and the poll timer
            // handle a failed open.
            _ = CreateComDevice();

            this.lineEnding = lineEnding;

            // Уведомляем подписчиков о состоянии устройства
            App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, device != null && IsOpen));

            // Запуск проверки доступности устройства
            timer = new DispatcherTimer() 
            { 
                Interval = TimeSpan.FromSeconds(CkeckDelay) 
            };
            // A DispatcherTimer raises Tick on the dispatcher thread that created it.
            timer.Tick += new EventHandler(OnTimerTick);
            timer.Start();
        }

        public override void Close()
        {
            if (timer != null)
            {
                timer.Stop();
            }
            base.Close();
        }

        /// <summary>
        /// Обработка события таймера проверки доступности COM-порта
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e)
        {
            var portIsExist = device != null && SerialPortHelper.IsPortExist(device.PortName);

            // Without a created port every tick reports unavailable; the timer reopens ports but
            // does not create them.
            if (portIsExist == false)
            {
                device?.Close();

                App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, false));
                return;
            }

            // A port that exists but is closed is opened again. If that fails, OpenPort has
            // already published the error.
            if (device.IsOpen == false && OpenPort() != OK)
            {
                App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, false));
                return;
            }

            // portIsExist is true here, so a working device is reported available on every tick.
            App.MessageHub.Publish(new ComDeviceAvaliabilityMessage(this, portIsExist));
        }

        /// <summary>
        /// Обработка события получения данных из сканера
        /// </summary>
        protected override void OnDataRecieved(object sender, SerialDataReceivedEventArgs e)
        {
            var recievedPort = (SerialPort)sender;
            var recieved = string.Empty;

            try
            {
                if (string.IsNullOrEmpty(lineEnding))
                {
                    recieved = recievedPort.ReadExisting();
                }
                else
                {
                    // ReadTo returns the text before the ending and drops the ending. It waits
                    // until the ending arrives or the read timeout passes, and any text after the
                    // first ending stays buffered for a later read.
                    recieved = recievedPort.ReadTo(lineEnding);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Ошибка при чтении данных");
            }

            // Empty reads, including reads that threw, are not published.
            if (string.IsNullOrEmpty(recieved) == false)
            {
                App.MessageHub.Publish(new ComDeviceRecievedMessage(this, recieved));
            }
        }
    }
}
