/*
 * Reads a UPS as Modbus RTU master of slave 1 over a serial line and exposes its registers as
 * typed properties. Each getter draws on one of three cached blocks: identity is fetched once on
 * first use, while status and measurements are fetched again by Fresh once they are over a second
 * old. Every fetch goes through ReadBlock, which sends the request, waits the answer's wire time,
 * checks the frame and unpacks the registers, all under one lock so frames never interleave. Open
 * must come before the first property read.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace RackPowerUPS
{
    // Modbus RTU client for the UPS: function 04 reads of three register blocks (see ups-registers.md).
    public class RackPowerUpsClient : IDisposable
    {
        public enum HardwareType { Unknown, SinglePhase, ThreeInOneOut, ThreePhase }
        public enum SwitchState { Normal, ManualBypass, Maintenance, EmergencyOff }
        public enum OutputStatus { NoOutput, Inverter, Bypass, Battery }
        [Flags] public enum SystemStatusFlags { None = 0, AmbientOverTemp = 1, RecCanFail = 2, InvIoCanFail = 4, InvDataCanFail = 8 }
        [Flags] public enum SystemStatus2Flags { None = 0, BypassPowerFuseFail = 1, RatedKvaOverRange = 2 }
        [Flags] public enum SystemStatus3Flags { None = 0, BatteryLow = 1, Overload = 2, FanFail = 4 }

        public SerialPort _serialPort;
        /// <summary>
        /// Guards the blocks, their times and the port; Monitor locks are reentrant, so ReadBlock
        /// locking again inside Identity or Fresh does not deadlock.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Null until a read succeeds; a read that throws leaves the old array and time in place,
        /// so the next access simply retries.
        /// </summary>
        private ushort[] _identity, _status, _measurements;
        private DateTime _statusTime, _measurementsTime;

        /// <summary>
        /// Counts reads whose answer had not fully arrived after ReadBlock's wire-time wait; such
        /// reads still succeed, since Receive blocks for the rest. UnderRunMethod holds the latest
        /// such block name.
        /// </summary>
        public int BufferUnderRun { get; private set; }
        public string UnderRunMethod { get; private set; } = "";

        public RackPowerUpsClient(string portName, int baudRate)
        {
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 1000 };
        }

        public void Open() => _serialPort.Open();

        public void Dispose() => _serialPort.Close();

        // Identity, registers 0-17, read once
        private ushort[] Identity { get { lock (_lock) { return _identity ??= ReadBlock("Identity", 0, 18); } } }
        /// <summary>
        /// Registers 0-7 carry 16 ASCII bytes, high byte first; trailing NULs and spaces are
        /// trimmed, so "RP-42" padded with NULs reads back as "RP-42".
        /// </summary>
        public string Model
        {
            get
            {
                byte[] text = new byte[16];
                for (int i = 0; i < 8; i++) { text[2 * i] = (byte)(Identity[i] >> 8); text[2 * i + 1] = (byte)Identity[i]; }
                return Encoding.ASCII.GetString(text).TrimEnd('\0', ' ');
            }
        }
        public string Version => $"{Identity[8]}.{Identity[9]}.{Identity[10]}";
        public int BatteryCount => Identity[11];
        public HardwareType CurrentHardware => (HardwareType)Identity[12];
        public float RatedInputVoltage => Identity[13];
        public float RatedInputFreq => Identity[14];
        public float RatedOutputVoltage => Identity[15];
        public float RatedOutputFreq => Identity[16];
        public float MaxWatt => Identity[17];

        // Status, registers 100-105
        private ushort[] Status => Fresh(ref _status, ref _statusTime, "Status", 100, 6);
        public SwitchState CurrentSwitchState => (SwitchState)Status[0];
        public OutputStatus CurrentOutputStatus => (OutputStatus)Status[1];
        public bool BatteryConnected => Status[2] == 1;
        public SystemStatusFlags StatusFlags => (SystemStatusFlags)Status[3];
        public SystemStatus2Flags StatusFlags2 => (SystemStatus2Flags)Status[4];
        public SystemStatus3Flags StatusFlags3 => (SystemStatus3Flags)Status[5];
        /// <summary>
        /// Raw flags 5 set AmbientOverTemp (1) and InvIoCanFail (4), so this and IsInvIoCanFail are
        /// true while IsRecCanFail is false.
        /// </summary>
        public bool IsAmbientOverTemp => StatusFlags.HasFlag(SystemStatusFlags.AmbientOverTemp);
        public bool IsRecCanFail => StatusFlags.HasFlag(SystemStatusFlags.RecCanFail);
        public bool IsInvIoCanFail => StatusFlags.HasFlag(SystemStatusFlags.InvIoCanFail);
        public bool IsInvDataCanFail => StatusFlags.HasFlag(SystemStatusFlags.InvDataCanFail);
        public bool IsBypassPowerFuseFail => StatusFlags2.HasFlag(SystemStatus2Flags.BypassPowerFuseFail);
        public bool IsRatedKvaOverRange => StatusFlags2.HasFlag(SystemStatus2Flags.RatedKvaOverRange);

        // Measurements, registers 200-250: register / divisor, signed where the map says s
        private float Measurement(int register, float divisor, bool signed = false)
        {
            // One request covers registers 200-250; register minus 200 indexes into it, so a
            // number outside that range throws IndexOutOfRangeException.
            ushort value = Fresh(ref _measurements, ref _measurementsTime, "Measurements", 200, 51)[register - 200];
            // Signed registers are reinterpreted as 16-bit two's complement before dividing: raw
            // 0xFF83 is 65411 unsigned but -125 as short, giving -12.5 over divisor 10; unsigned
            // raw 2314 over 10 gives 231.4.
            return (signed ? (short)value : value) / divisor;
        }
        public float BypassVoltage => Measurement(200, 10);
        public float BypassCurrent => Measurement(201, 10, true);
        public float BypassFreq => Measurement(202, 100);
        public float BypassPF => Measurement(203, 100);
        public float MainVoltage => Measurement(204, 10);
        public float MainVoltage2 => Measurement(205, 10);
        public float MainVoltage3 => Measurement(206, 10);
        public float MainCurrent => Measurement(207, 10, true);
        public float MainCurrent2 => Measurement(208, 10, true);
        public float MainCurrent3 => Measurement(209, 10, true);
        public float MainFreq => Measurement(210, 100);
        public float MainFreq2 => Measurement(211, 100);
        public float MainFreq3 => Measurement(212, 100);
        public float MainPF => Measurement(213, 100);
        public float MainPF2 => Measurement(214, 100);
        public float MainPF3 => Measurement(215, 100);
        public float OutputVoltage => Measurement(216, 10);
        public float OutCurrent => Measurement(217, 10, true);
        public float OutputFreq => Measurement(218, 100);
        public float OutputPF => Measurement(219, 100);
        public float VA => Measurement(220, 1);
        public float Watts => Measurement(221, 1);
        public float OutputReactivePower => Measurement(222, 1);
        public float LoadPercent => Measurement(223, 10);
        public float BusVoltage => Measurement(224, 10);
        public float InverterVoltage => Measurement(225, 10);
        public float InverterAvgVolt => Measurement(226, 10);
        public float BypassAvgVolt => Measurement(227, 10);
        public float ChargerVoltage => Measurement(228, 10);
        public float ChargerCurrent => Measurement(229, 10, true);
        public float BatteryVoltage => Measurement(230, 10);
        public float BatteryCurrent => Measurement(231, 10, true);
        public float BatteryCapacity => Measurement(232, 10);
        public float BatteryTimeRemain => Measurement(233, 10);
        public float BatteryTemp => Measurement(234, 10, true);
        public float AmbientTemp => Measurement(235, 10, true);
        public float RecIGBTTemp => Measurement(236, 10, true);
        public float InvIGBTTemp => Measurement(237, 10, true);
        public float Runtime => Measurement(238, 10);
        public float BypassFanHour => Measurement(239, 1);
        public float DustFilterDays => Measurement(240, 1);
        public float DischargeHours => Measurement(241, 10);
        public float DischargeAmount => Measurement(242, 1);
        public float FanRunTime => Measurement(243, 1);
        public float CapacitorTime => Measurement(244, 1);
        public float LockRemainTime => Measurement(245, 1);
        public float UPSKey => Measurement(246, 1);
        public float UPSType => Measurement(247, 1);
        public float CurrentCorrectableMark => Measurement(248, 1);
        public float SelfAgingMode => Measurement(249, 1);
        public float Syscode => Measurement(250, 1);

        // A block is read again once its data is over a second old
        private ushort[] Fresh(ref ushort[] block, ref DateTime time, string name, int start, int count)
        {
            lock (_lock)
            {
                // time is set only after ReadBlock returns, so a failing read never marks the
                // block fresh.
                if (block == null || DateTime.UtcNow - time > TimeSpan.FromSeconds(1))
                {
                    block = ReadBlock(name, start, count);
                    time = DateTime.UtcNow;
                }
                return block;
            }
        }

        private ushort[] ReadBlock(string name, int start, int count)
        {
            lock (_lock)
            {
                byte[] request = { 1, 4, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count, 0, 0 };
                ushort crc = Crc(request, 6);
                request[6] = (byte)crc;
                request[7] = (byte)(crc >> 8);

                // Drops bytes already buffered, so leftovers are not parsed as the start of this
                // answer.
                _serialPort.DiscardInBuffer();
                _serialPort.Write(request, 0, request.Length);

                // Address, function, byte count, 2*count data bytes and two CRC bytes: Status (6
                // registers) gives 17.
                int length = 5 + 2 * count;
                // Each byte takes 10 bits (start, 8 data, stop): 17 bytes at 9600 baud wait
                // 170000/9600 = 17 ms after integer division.
                Thread.Sleep(length * 10 * 1000 / _serialPort.BaudRate); // time the answer needs on the wire
                bool underRun = _serialPort.BytesToRead < length;

                byte[] answer = new byte[3];
                // The first three bytes fix the length: an exception answer (function 0x84) is 5
                // bytes, a normal one 5 plus its byte count.
                Receive(answer, 0);
                Array.Resize(ref answer, answer[1] == 0x84 ? 5 : 5 + answer[2]);
                Receive(answer, 3);

                // CRC and address are checked first, so a corrupted exception frame counts as bad
                // data, not as a UPS exception.
                if (Crc(answer, answer.Length - 2) != (answer[answer.Length - 2] | answer[answer.Length - 1] << 8) || answer[0] != 1)
                    throw new InvalidDataException($"{name}: bad answer from the UPS");
                if (answer[1] == 0x84)
                    throw new IOException($"{name}: the UPS answered exception code {answer[2]:X2}");
                if (answer[1] != 4 || answer[2] != 2 * count)
                    throw new InvalidDataException($"{name}: bad answer from the UPS");

                // Counted only after every check has passed, so failed reads never add to it.
                if (underRun)
                {
                    BufferUnderRun++;
                    UnderRunMethod = name;
                }

                ushort[] registers = new ushort[count];
                for (int i = 0; i < count; i++)
                    registers[i] = (ushort)(answer[3 + 2 * i] << 8 | answer[4 + 2 * i]);
                return registers;
            }
        }

        /// <summary>
        /// Loops because SerialPort.Read may return fewer bytes than asked; each call waits up to
        /// ReadTimeout, so a second of silence throws TimeoutException.
        /// </summary>
        private void Receive(byte[] buffer, int offset)
        {
            while (offset < buffer.Length)
                offset += _serialPort.Read(buffer, offset, buffer.Length - offset);
        }

        /// <summary>
        /// Modbus CRC-16: start at 0xFFFF, XOR in each byte, then shift right eight times, XORing
        /// 0xA001 when the bit shifted out is 1; the low byte is sent first.
        /// </summary>
        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
