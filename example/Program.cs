/*
 * Runs a read, write and read-back sequence against the serial port named by the first argument,
 * printing each reply or error code the library raises through its events. Every Request is
 * followed by Wait, which polls IsBusy, so no request starts while another is pending.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace DorveLia.Example
{
	/// <summary>
	/// DorveLiaの使い方の例: 引数のポートを開き、読込・書込・読み戻しを行う
	/// </summary>
	public static class Program
	{
		private static DorveLia Modbus = new DorveLia();
		private static DataConvertLibrary DataConvert = new DataConvertLibrary();

		public static void Main(string[] args)
		{
			Modbus.DataReceived += (FunctionCode, RegisterNo, RegisterQuantity, RegisterValue) =>
			{
				Console.WriteLine("DataReceived: function {0}, register {1}, quantity {2}, bytes {3}",
					FunctionCode, RegisterNo, RegisterQuantity, BitConverter.ToString(RegisterValue));
				// A two-register holding read is also printed as a float; of the reads below, only
				// the read-back of registers 5 and 6 meets this.
				if(FunctionCode == 3 && RegisterQuantity == 2)
					Console.WriteLine("  as float: {0}", DataConvert.ByteToFloat(RegisterValue, 0));
			};
			Modbus.ErrorReceived += ErrorCode => Console.WriteLine("ErrorReceived: {0}", ErrorCode);

			int ErrWork = Modbus.Connect(args[0], 9600, Parity.None, 8, StopBits.One);
			Console.WriteLine("Connect: {0}", ErrWork);
			if(ErrWork != 0) return;

			//Holding Register 1～3 と Input Register 1～3 を読込
			Modbus.Request(1, 3, 1, 3);
			Wait();
			Modbus.Request(1, 4, 1, 3);
			Wait();

			//Register 5,6 に float を書込、読み戻し
			Modbus.Request(1, 16, 5, 2, 4, DataConvert.FloatToByte(12.5f));
			Wait();
			Modbus.Request(1, 3, 5, 2);
			Wait();

			Modbus.Disconnect();
		}

		private static void Wait()
		{
			while(Modbus.IsBusy) Thread.Sleep(10);
		}
	}
}
