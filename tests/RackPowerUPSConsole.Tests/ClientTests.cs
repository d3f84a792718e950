/*
 * Tests RackPowerUpsClient over a VirtualUps pseudo-terminal pair, either against the simulated
 * UPS process or with the test itself playing the UPS through PlayUps on the far end. PlayUps
 * answers on a background task while the test reads properties, each scripted answer going to the
 * next request the client sends. Together the tests cover register decoding, the one-second block
 * cache, under-run counting and the three ways a read fails.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using RackPowerUPS;
using Xunit;
using static RackPowerUPS.RackPowerUpsClient;

namespace RackPowerUPSConsole.Tests
{
    public class ClientTests
    {
        // Status block (100-105): Maintenance, Battery, connected, flags 5, flags2 1, flags3 0
        static readonly byte[] StatusRequest = Convert.FromHexString("01040064000631D7");
        static readonly byte[] StatusAnswer = Convert.FromHexString("01040C000200030001000500010000" + "07FF");
        static readonly byte[] BadCrcAnswer = Convert.FromHexString("01040C000200030001000500010000" + "07FE");
        static readonly byte[] ExceptionAnswer = Convert.FromHexString("018402C2C1");

        [Fact]
        public void ReadsIdentityStatusAndMeasurementsAsTheUpsHoldsThem()
        {
            using VirtualUps line = new VirtualUps(true, "Model=RP-42", "Version=3.0.7", "MaxWatt=2400", "CurrentOutputStatus=3",
                "StatusFlags2=2", "MainVoltage=231.4", "BatteryCurrent=-12.5", "MainFreq=49.98", "Watts=1234");
            using RackPowerUpsClient ups = new RackPowerUpsClient(line.Port, 9600);
            ups.Open();
            // CurrentHardware is not set here, so the simulator's default 1 applies, read as
            // SinglePhase.
            Assert.Equal(("RP-42", "3.0.7", 2400f, HardwareType.SinglePhase), (ups.Model, ups.Version, ups.MaxWatt, ups.CurrentHardware));
            Assert.Equal((OutputStatus.Battery, SystemStatus2Flags.RatedKvaOverRange, true, false),
                (ups.CurrentOutputStatus, ups.StatusFlags2, ups.IsRatedKvaOverRange, ups.IsBypassPowerFuseFail));
            Assert.Equal((231.4f, -12.5f, 49.98f, 1234f), (ups.MainVoltage, ups.BatteryCurrent, ups.MainFreq, ups.Watts));
        }

        [Fact]
        public void ReadsABlockOncePerSecondAndCountsLateAnswersAsUnderRun()
        {
            using VirtualUps line = new VirtualUps(false);
            using RackPowerUpsClient ups = new RackPowerUpsClient(line.Port, 9600);
            ups.Open();
            using SerialPort farEnd = Open(line.FarEnd);
            farEnd.Write(new byte[] { 0xFF, 0xFF }, 0, 2); // stale bytes, discarded before the request
            // Lets the stale bytes arrive before the first property read, so the client's
            // DiscardInBuffer drops them instead of parsing them as the answer.
            Thread.Sleep(100);
            // Answering after 100 ms, well past the client's 17 ms wire-time wait at 9600 baud,
            // makes this read an under-run.
            int[] requests = PlayUps(farEnd, 100, StatusAnswer, StatusAnswer);

            Assert.Equal((SwitchState.Maintenance, true, false), (ups.CurrentSwitchState, ups.IsInvIoCanFail, ups.IsRecCanFail));
            Assert.True(ups.BatteryConnected);
            // One request so far: the four status properties above share one cached read within
            // the second.
            Assert.Equal((1, 1, "Status"), (requests[0], ups.BufferUnderRun, ups.UnderRunMethod));
            // Past one second the status block is stale, so the next read sends a second request,
            // answered by the second StatusAnswer.
            Thread.Sleep(1100);
            Assert.Equal(OutputStatus.Battery, ups.CurrentOutputStatus);
            Assert.Equal(2, requests[0]);
        }

        [Fact]
        public void SilenceExceptionAnswersAndBadCrcThrow()
        {
            using VirtualUps line = new VirtualUps(false);
            using RackPowerUpsClient ups = new RackPowerUpsClient(line.Port, 9600);
            ups.Open();
            using SerialPort farEnd = Open(line.FarEnd);
            PlayUps(farEnd, 0, null, ExceptionAnswer, BadCrcAnswer);

            // Silence throws after the 1 s ReadTimeout and leaves the status block unset, so each
            // later access sends a new request and meets the next scripted answer.
            Assert.Throws<TimeoutException>(() => ups.CurrentSwitchState);
            Assert.Contains("02", Assert.Throws<IOException>(() => ups.CurrentSwitchState).Message);
            Assert.Throws<InvalidDataException>(() => ups.CurrentSwitchState);
        }

        static SerialPort Open(string port)
        {
            SerialPort serial = new SerialPort(port, 9600);
            serial.Open();
            return serial;
        }

        // Plays the UPS on the far end: answers the n-th status request with answers[n] (null: silence) after delay ms.
        static int[] PlayUps(SerialPort farEnd, int delay, params byte[][] answers)
        {
            // An array so the background task's increments reach the caller, which reads the count
            // while the task runs.
            int[] requests = { 0 };
            Task.Run(() =>
            {
                foreach (byte[] answer in answers)
                {
                    byte[] request = new byte[8];
                    for (int got = 0; got < 8;)
                        got += farEnd.Read(request, got, 8 - got);
                    if (request.AsSpan().SequenceEqual(StatusRequest))
                        Interlocked.Increment(ref requests[0]);
                    Thread.Sleep(delay);
                    if (answer != null)
                        farEnd.Write(answer, 0, answer.Length);
                }
            });
            return requests;
        }
    }
}
