/*
 * Exercises the library end to end against the shared Device script; only the malformed-reply test
 * uses a Cable, to write exact bytes. Most requests go through Master.Run, which waits out IsBusy,
 * so the Errors and Data lists are complete when they are checked.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace DorveLia.Tests
{
	[Collection("Device")]
	public class ModbusTests
	{
		private readonly Device m_Device;

		public ModbusTests(Device Device) { m_Device = Device; }

		[Fact]
		public void Connect_opens_the_port_with_its_settings_and_returns_error_codes()
		{
			using var Master = new Master(m_Device.Port, Open: false);
			var Modbus = Master.Modbus;
			Assert.Equal(0, Modbus.Connect(m_Device.Port, 9600, Parity.Odd, 7, StopBits.Two));
			Assert.True(Modbus.IsOpen);
			Assert.Equal((m_Device.Port, 9600, Parity.Odd, 7, StopBits.Two),
				(Modbus.PortName, Modbus.Baudrate, Modbus.Parity, Modbus.DataBits, Modbus.StopBits));
			// At 9600 baud the silent interval is 3 ms; at 1200, eight times slower, it is 24 ms.
			Assert.Equal(3, Modbus.SilentIntervalTime);
			Assert.Equal(1012, Modbus.Connect(m_Device.Port, 9600, Parity.None, 8, StopBits.One));
			Modbus.Disconnect();

			Assert.Equal(0, Modbus.Connect(m_Device.Port, 1200, Parity.None, 8, StopBits.One));
			Assert.Equal(24, Modbus.SilentIntervalTime);
			Modbus.Disconnect();

			// Bad arguments give 1000, a missing port 1011, and the port is still closed
			// afterward.
			Assert.Equal(1000, Modbus.Connect("", 9600, Parity.None, 8, StopBits.One));
			Assert.Equal(1000, Modbus.Connect(m_Device.Port, 0, Parity.None, 8, StopBits.One));
			Assert.Equal(1011, Modbus.Connect(m_Device.Port + ".missing", 9600, Parity.None, 8, StopBits.One));
			Assert.False(Modbus.IsOpen);
		}

		[Fact]
		public void Disconnect_during_a_request_waits_for_it_and_closes()
		{
			using var Master = new Master(m_Device);
			// Unit 9 gets no reply, so the request is still pending after 100 ms; Disconnect must
			// wait for it, report 1022 once, and close.
			Master.Modbus.Request(9, 3, 1, 3);
			Thread.Sleep(100);
			Master.Modbus.Disconnect();
			Assert.False(Master.Modbus.IsOpen);
			Assert.False(Master.Modbus.IsBusy);
			Assert.Equal(new[]{ 1022 }, Master.Errors);
		}

		[Fact]
		public void Read_holding_registers_returns_the_device_values()
		{
			using var Master = new Master(m_Device).Run(m => m.Request(1, 3, 1, 3));
			Assert.Empty(Master.Errors);
			var Data = Assert.Single(Master.Data);
			Assert.Equal((3, 1, 3), (Data.FunctionCode, Data.RegisterNo, Data.RegisterQuantity));
			Assert.Equal(new byte[]{ 0, 100, 0, 101, 0, 102 }, Data.RegisterValue);
			// Register 1 goes out as address 0x0000, and the last two bytes are the CRC, low byte
			// first.
			Assert.Equal(new byte[]{ 0x01, 0x03, 0x00, 0x00, 0x00, 0x03, 0x05, 0xCB }, Master.Modbus.SendMessage);
			Assert.Equal(new byte[]{ 0x01, 0x03, 0x06, 0, 100, 0, 101, 0, 102, 0xC0, 0x88 }, Master.Modbus.ReceiveMessage);
		}

		[Fact]
		public void Read_input_registers_returns_the_device_values()
		{
			using var Master = new Master(m_Device).Run(m => m.Request(1, 4, 2, 2));
			var Data = Assert.Single(Master.Data);
			Assert.Equal((4, 2, 2), (Data.FunctionCode, Data.RegisterNo, Data.RegisterQuantity));
			Assert.Equal(new byte[]{ 0, 201, 0, 202 }, Data.RegisterValue);
		}

		[Fact]
		public void Write_multiple_registers_changes_the_device()
		{
			byte[] Values = { 0x12, 0x34, 0x56, 0x78 };
			// Four bytes fill two registers; the reply is only an echo, so the read-back proves
			// the write.
			using var Master = new Master(m_Device).Run(m => m.Request(1, 16, 10, 2, 4, Values));
			Assert.Empty(Master.Errors);
			var Echo = Assert.Single(Master.Data);
			Assert.Equal((16, 10, 2), (Echo.FunctionCode, Echo.RegisterNo, Echo.RegisterQuantity));
			Master.Run(m => m.Request(1, 3, 10, 2));
			Assert.Equal(Values, Master.Data[1].RegisterValue);
		}

		[Fact]
		public void Errors_are_reported_through_ErrorReceived()
		{
			using var Master = new Master(m_Device);
			// Register 30 gets the device's exception code 2, function 5 gives 1020, and the two
			// requests issued while the first is busy each give 1030.
			Master.Run(m => m.Request(1, 3, 30, 1));
			Master.Run(m => m.Request(1, 5, 1, 1));
			Master.Run(m => { m.Request(1, 3, 1, 1); m.Request(1, 4, 1, 1); m.Request(1, 16, 10, 1, 2, new byte[]{ 0, 1 }); });
			Assert.Equal(new[]{ 2, 1020, 1030, 1030 }, Master.Errors);
			Assert.Equal(3, Assert.Single(Master.Data).FunctionCode);

			// A Master that never connected reports 1011, as a missing port does.
			var Closed = new Master(m_Device.Port, Open: false).Run(m => m.Request(1, 3, 1, 1));
			Assert.Equal(new[]{ 1011 }, Closed.Errors);
		}

		[Fact]
		public void Replies_that_fail_their_checks_give_BadReceiveData()
		{
			using var Cable = new Cable();
			using var Master = new Master(Cable.Port);
			// Each reply breaks one check: CRC, unit, function, byte count 4 for one register, six
			// bytes announced but two sent, a write echo of address 10 where register 10 is
			// address 9, and quantity 2 instead of 1.
			Master.Run(m => { m.Request(1, 3, 1, 1); Cable.Answer(new byte[]{ 1, 3, 2, 0, 100 }, BadCRC: true); });
			Master.Run(m => { m.Request(1, 3, 1, 1); Cable.Answer(new byte[]{ 2, 3, 2, 0, 100 }); });
			Master.Run(m => { m.Request(1, 3, 1, 1); Cable.Answer(new byte[]{ 1, 4, 2, 0, 100 }); });
			Master.Run(m => { m.Request(1, 3, 1, 1); Cable.Answer(new byte[]{ 1, 3, 4, 0, 100, 0, 101 }); });
			Master.Run(m => { m.Request(1, 3, 1, 3); Cable.Answer(new byte[]{ 1, 3, 6, 0, 100 }); });
			Master.Run(m => { m.Request(1, 16, 10, 1, 2, new byte[]{ 0, 1 }); Cable.Answer(new byte[]{ 1, 16, 0, 10, 0, 1 }); });
			Master.Run(m => { m.Request(1, 16, 10, 1, 2, new byte[]{ 0, 1 }); Cable.Answer(new byte[]{ 1, 16, 0, 9, 0, 2 }); });
			Assert.Equal(new[]{ 1021, 1021, 1021, 1021, 1021, 1021, 1021 }, Master.Errors);
			Assert.Empty(Master.Data);
		}

		[Fact]
		public void Request_settings_bound_the_wait_and_IsBusy_tracks_it()
		{
			using var Master = new Master(m_Device);
			var Watch = Stopwatch.StartNew();
			// IsBusy is already true when Request returns; with no reply the wait lasts about the
			// 300 ms timeout Master sets.
			Master.Modbus.Request(9, 3, 1, 1);
			Assert.True(Master.Modbus.IsBusy);
			Master.Run(m => { });
			Assert.InRange(Watch.ElapsedMilliseconds, 300, 900);
			Assert.Equal(new[]{ 1022 }, Master.Errors);

			// With a 400 ms receive wait the reply takes at least that long, and the receive
			// buffer is empty both after delivery and after Disconnect.
			Master.Modbus.ReceiveWaitIntervalTime = 400;
			Master.Modbus.CommunicationTimeout = 1000;
			Watch.Restart();
			Master.Run(m => m.Request(1, 3, 1, 1));
			Assert.True(Watch.ElapsedMilliseconds >= 400);
			Assert.Single(Master.Data);
			Assert.Equal(0, Master.Modbus.ReceiveBufferCount);
			Master.Modbus.Disconnect();
			Assert.Equal(0, Master.Modbus.ReceiveBufferCount);
		}
	}
}
