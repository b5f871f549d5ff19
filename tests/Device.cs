/*
 * Fixtures for the tests: Device starts a Python script serving Modbus on a temp path and waits
 * until it answers, Master drives the library as a caller would and records every event, and Cable
 * joins two pseudo-terminals through socat so a test can write exact replies.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace DorveLia.Tests
{
	/// <summary>
	/// stubs/device.py (Modbusデバイスの代役) を起動し、応答するまで待ち、終了時にプロセスツリーごと止める
	/// </summary>
	public class Device : IDisposable
	{
		/// <summary>
		/// The process id keeps concurrent test runs off the same path.
		/// </summary>
		public readonly string Port = Path.Combine(Path.GetTempPath(), "sanmodbus-" + Environment.ProcessId);
		private readonly Process m_Process;

		public Device()
		{
			string Root = AppContext.BaseDirectory;
			while(!File.Exists(Path.Combine(Root, "stubs", "device.py"))) Root = Path.GetDirectoryName(Root);
			m_Process = Process.Start("/usr/bin/python3", new[]{ Path.Combine(Root, "stubs", "device.py"), Port });
			// Up to 100 tries 100 ms apart; each makes a Master that does not assert on Connect,
			// then reads one register of unit 1, and one DataReceived ends the wait.
			for(int i = 0; i < 100; i++)
			{
				Thread.Sleep(100);
				using(var Master = new Master(Port, Open: false))
				{
					if(Master.Modbus.Connect(Port, 9600, Parity.None, 8, StopBits.One) == 0 &&
						Master.Run(m => m.Request(1, 3, 1, 1)).Data.Count == 1) return;
				}
			}
			Dispose();
			throw new TimeoutException("the device stand-in does not answer on " + Port);
		}

		public void Dispose()
		{
			// Kill(true) ends the whole process tree before the two paths are removed.
			m_Process.Kill(true);
			m_Process.WaitForExit();
			File.Delete(Port);
			File.Delete(Port + ".dev");
		}
	}

	[CollectionDefinition("Device")]
	public class DeviceCollection : ICollectionFixture<Device> { }

	/// <summary>
	/// 利用者と同じ手順でDorveLiaを使う: イベントを購読し、Connectし、Requestし、IsBusyの間待つ
	/// </summary>
	public class Master : IDisposable
	{
		public readonly DorveLia Modbus = new DorveLia();
		public readonly List<int> Errors = new List<int>();
		public readonly List<(int FunctionCode, int RegisterNo, int RegisterQuantity, byte[] RegisterValue)> Data = new();

		public Master(Device Device) : this(Device.Port) { }

		public Master(string Port, bool Open = true)
		{
			Modbus.DataReceived += (f, r, q, v) => Data.Add((f, r, q, v));
			Modbus.ErrorReceived += Errors.Add;
			// The timing test in ModbusTests expects unanswered requests to end within this 300
			// ms.
			Modbus.CommunicationTimeout = 300;
			if(Open) Assert.Equal(0, Modbus.Connect(Port, 9600, Parity.None, 8, StopBits.One));
		}

		/// <summary>
		/// Polls IsBusy every 5 ms after the request and returns itself so calls chain.
		/// </summary>
		public Master Run(Action<DorveLia> Request)
		{
			Request(Modbus);
			while(Modbus.IsBusy) Thread.Sleep(5);
			return this;
		}

		public void Dispose() => Modbus.Disconnect();
	}

	/// <summary>
	/// socatの仮想シリアルケーブル: ライブラリはPortを開き、テストがDeviceEndでデバイスを演じる
	/// </summary>
	public class Cable : IDisposable
	{
		public readonly string Port = Path.Combine(Path.GetTempPath(), "sanmodbus-cable-" + Environment.ProcessId);
		public readonly SerialPort DeviceEnd;
		private readonly Process m_Socat;

		public Cable()
		{
			// raw,echo=0 passes bytes unchanged; the loop waits until socat has made both links.
			m_Socat = Process.Start("socat", new[]{ "pty,raw,echo=0,link=" + Port, "pty,raw,echo=0,link=" + Port + ".dev" });
			while(!File.Exists(Port) || !File.Exists(Port + ".dev")) Thread.Sleep(20);
			DeviceEnd = new SerialPort(Port + ".dev", 9600);
			DeviceEnd.Open();
		}

		/// <summary>
		/// 要求を1つ受け取って捨て、CRCを付けた応答（BadCRCならCRCを壊す）を返す
		/// </summary>
		public void Answer(byte[] Reply, bool BadCRC = false)
		{
			while(DeviceEnd.BytesToRead == 0) Thread.Sleep(5);
			// The pause lets the rest of the request arrive before the input is discarded.
			Thread.Sleep(50);
			DeviceEnd.DiscardInBuffer();
			// Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001, appended low byte first;
			// BadCRC inverts every bit so the check cannot match.
			uint Crc = 0xffff;
			foreach(byte b in Reply)
			{
				Crc ^= b;
				for(int k = 0; k < 8; k++) Crc = (Crc & 1) == 1 ? (Crc >> 1) ^ 0xA001 : Crc >> 1;
			}
			if(BadCRC) Crc ^= 0xffff;
			byte[] Frame = new byte[Reply.Length + 2];
			Reply.CopyTo(Frame, 0);
			Frame[Reply.Length] = (byte)Crc;
			Frame[Reply.Length + 1] = (byte)(Crc >> 8);
			DeviceEnd.Write(Frame, 0, Frame.Length);
		}

		public void Dispose()
		{
			DeviceEnd.Close();
			m_Socat.Kill();
			m_Socat.WaitForExit();
			File.Delete(Port);
			File.Delete(Port + ".dev");
		}
	}
}
