// Stand-in for the serial barcode scanner: writes one code plus a line ending to a serial port
// (use with a virtual port pair: socat on Linux, com0com on Windows).
using System.IO.Ports;
using System.Text;

namespace ElriZa.Stubs.Server;

public static class SerialScan
{
    public static int Run(string[] args)
    {
        var positional = new List<string>();
        var ending = "0D0A";
        var baud = 9600;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--ending" && i + 1 < args.Length)
            {
                ending = args[++i];
            }
            else if (args[i] == "--baud" && i + 1 < args.Length)
            {
                baud = int.Parse(args[++i]);
            }
            else
            {
                positional.Add(args[i]);
            }
        }
        if (positional.Count != 2)
        {
            throw new ArgumentException("Нужно указать ПОРТ и КОД: scan ПОРТ КОД [--ending HEX] [--baud N]");
        }

        var code = positional[1].Replace("\\x1d", "\u001d", StringComparison.OrdinalIgnoreCase);
        byte[] endingBytes;
        try
        {
            endingBytes = Convert.FromHexString(ending);
        }
        catch (FormatException)
        {
            throw new ArgumentException($"Окончание строки должно быть в HEX, например 0D0A: {ending}");
        }
        var data = Encoding.UTF8.GetBytes(code).Concat(endingBytes).ToArray();

        using var port = new SerialPort(positional[0], baud, Parity.None, 8, StopBits.One);
        port.Open();
        port.Write(data, 0, data.Length);
        port.BaseStream.Flush();
        port.Close();
        Console.WriteLine($"Отправлено в {positional[0]}: {data.Length} байт");
        return 0;
    }
}
