// Stand-in for the UPS device: plays a healthy single-phase UPS on mains on a serial port,
// answering Modbus RTU function 04 reads of slave 1 from its register map (../shared/ups-registers.md).
// Usage: UpsSimulator <port> [Name=value ...]   (a member in its own units; Model=text, Version=x.y.z)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text;

var members = new Dictionary<string, (int Register, double Scale)>
{
    ["BatteryCount"] = (11, 1), ["CurrentHardware"] = (12, 1), ["RatedInputVoltage"] = (13, 1), ["RatedInputFreq"] = (14, 1),
    ["RatedOutputVoltage"] = (15, 1), ["RatedOutputFreq"] = (16, 1), ["MaxWatt"] = (17, 1),
    ["CurrentSwitchState"] = (100, 1), ["CurrentOutputStatus"] = (101, 1), ["BatteryConnected"] = (102, 1),
    ["StatusFlags"] = (103, 1), ["StatusFlags2"] = (104, 1), ["StatusFlags3"] = (105, 1),
};
string[] measurements =
{
    "BypassVoltage:0.1", "BypassCurrent:0.1", "BypassFreq:0.01", "BypassPF:0.01", "MainVoltage:0.1", "MainVoltage2:0.1",
    "MainVoltage3:0.1", "MainCurrent:0.1", "MainCurrent2:0.1", "MainCurrent3:0.1", "MainFreq:0.01", "MainFreq2:0.01",
    "MainFreq3:0.01", "MainPF:0.01", "MainPF2:0.01", "MainPF3:0.01", "OutputVoltage:0.1", "OutCurrent:0.1", "OutputFreq:0.01",
    "OutputPF:0.01", "VA:1", "Watts:1", "OutputReactivePower:1", "LoadPercent:0.1", "BusVoltage:0.1", "InverterVoltage:0.1",
    "InverterAvgVolt:0.1", "BypassAvgVolt:0.1", "ChargerVoltage:0.1", "ChargerCurrent:0.1", "BatteryVoltage:0.1",
    "BatteryCurrent:0.1", "BatteryCapacity:0.1", "BatteryTimeRemain:0.1", "BatteryTemp:0.1", "AmbientTemp:0.1",
    "RecIGBTTemp:0.1", "InvIGBTTemp:0.1", "Runtime:0.1", "BypassFanHour:1", "DustFilterDays:1", "DischargeHours:0.1",
    "DischargeAmount:1", "FanRunTime:1", "CapacitorTime:1", "LockRemainTime:1", "UPSKey:1", "UPSType:1",
    "CurrentCorrectableMark:1", "SelfAgingMode:1", "Syscode:1",
};
for (int i = 0; i < measurements.Length; i++)
{
    string[] parts = measurements[i].Split(':');
    members[parts[0]] = (200 + i, double.Parse(parts[1], CultureInfo.InvariantCulture));
}

ushort[] map = new ushort[251];
string[] healthy =
{
    "Model=RackPower RP3000", "Version=1.4.2", "BatteryCount=1", "CurrentHardware=1", "RatedInputVoltage=230",
    "RatedInputFreq=50", "RatedOutputVoltage=230", "RatedOutputFreq=50", "MaxWatt=2700", "CurrentOutputStatus=1",
    "BatteryConnected=1", "BypassVoltage=230.2", "BypassFreq=50", "BypassPF=0.99", "MainVoltage=230.5", "MainCurrent=3.9",
    "MainFreq=50", "MainPF=0.99", "OutputVoltage=230", "OutCurrent=3.7", "OutputFreq=50", "OutputPF=0.9", "VA=900",
    "Watts=810", "OutputReactivePower=392", "LoadPercent=30", "BusVoltage=360", "InverterVoltage=230", "InverterAvgVolt=230",
    "BypassAvgVolt=230.2", "ChargerVoltage=82", "ChargerCurrent=0.2", "BatteryVoltage=81.6", "BatteryCurrent=0.2",
    "BatteryCapacity=100", "BatteryTimeRemain=45", "BatteryTemp=25", "AmbientTemp=24", "RecIGBTTemp=38", "InvIGBTTemp=40",
    "Runtime=1234.5", "BypassFanHour=1234", "DustFilterDays=12", "FanRunTime=1234", "CapacitorTime=1234", "UPSType=1",
};
foreach (string setting in healthy.Concat(args.Skip(1)))
{
    string name = setting.Split('=')[0], value = setting.Substring(name.Length + 1);
    if (name == "Model")
    {
        byte[] text = Encoding.ASCII.GetBytes(value.PadRight(16, '\0').Substring(0, 16));
        for (int i = 0; i < 8; i++)
            map[i] = (ushort)(text[2 * i] << 8 | text[2 * i + 1]);
    }
    else if (name == "Version")
    {
        string[] parts = value.Split('.');
        for (int i = 0; i < 3; i++)
            map[8 + i] = ushort.Parse(parts[i]);
    }
    else
    {
        (int register, double scale) = members[name];
        map[register] = (ushort)(int)Math.Round(double.Parse(value, CultureInfo.InvariantCulture) / scale);
    }
}

bool InMap(int register) => register <= 17 || (register >= 100 && register <= 105) || (register >= 200 && register <= 250);

ushort Crc(IEnumerable<byte> data)
{
    ushort crc = 0xFFFF;
    foreach (byte b in data)
    {
        crc ^= b;
        for (int bit = 0; bit < 8; bit++)
            crc = (ushort)((crc & 1) == 1 ? (crc >> 1) ^ 0xA001 : crc >> 1);
    }
    return crc;
}

SerialPort port = new SerialPort(args[0], 9600, Parity.None, 8, StopBits.One);
port.Open();
Console.WriteLine($"UPS stand-in answering on {args[0]}");
List<byte> frame = new List<byte>();
while (true)
{
    // a request is 8 bytes; a partial one followed by 50 ms of silence is dropped
    port.ReadTimeout = frame.Count == 0 ? SerialPort.InfiniteTimeout : 50;
    try { frame.Add((byte)port.ReadByte()); }
    catch (TimeoutException) { frame.Clear(); continue; }
    // Frames here are cut by count alone, so any 8 bytes are taken as one request, whereas Modbus
    // RTU ends a frame after 3.5 character times of silence (about 4 ms at 9600 baud); a request
    // of another length leaves this simulator out of step until a 50 ms gap clears it.
    if (frame.Count < 8)
        continue;
    byte[] request = frame.ToArray();
    frame.Clear();
    if (request[0] != 1 || Crc(request.Take(6)) != (request[6] | request[7] << 8))
        continue;

    int start = request[2] << 8 | request[3], count = request[4] << 8 | request[5];
    List<byte> answer = new List<byte> { 1 };
    if (request[1] != 4)
        answer.AddRange(new byte[] { (byte)(request[1] | 0x80), 1 });
    else if (count == 0 || !Enumerable.Range(start, count).All(InMap))
        answer.AddRange(new byte[] { 0x84, 2 });
    else
    {
        answer.AddRange(new byte[] { 4, (byte)(2 * count) });
        for (int r = start; r < start + count; r++)
            answer.AddRange(new byte[] { (byte)(map[r] >> 8), (byte)map[r] });
    }
    ushort crc = Crc(answer);
    answer.AddRange(new byte[] { (byte)crc, (byte)(crc >> 8) });
    port.Write(answer.ToArray(), 0, answer.Count);
}
