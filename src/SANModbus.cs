/*
 * Implements a Modbus RTU master over a serial port. DorveLia opens the port, builds request
 * frames for function codes 3, 4 and 16, sends them and checks the replies, while
 * DataConvertLibrary converts between register bytes and integers, floats and text. A Request call
 * stores its arguments in fields and starts a worker thread running Communication. Communication
 * calls SendMessageMake (with DataFrameMake and CRC_Make), then Send, Receive and DataAnalysis.
 * Each stage returns 0 or an error code; the first nonzero code goes to ErrorReceived, and a reply
 * that passes every check goes to DataReceived. Connect must succeed first, and one request runs
 * at a time because all stages share the request fields and the port.
 */
using System;
using System.Threading;
using System.IO.Ports;


namespace DorveLia
{

	/// <summary>
	/// Raised from the worker thread started by Request, after a reply has passed CRC, address,
	/// function and size checks. For function 16 RegisterValue is a one-byte zero array, because
	/// DataAnalysis copies register data only for functions 3 and 4.
	/// </summary>
	public delegate void DataReceivedEventHandler(int FunctionCode, int RegisterNo, int RegisterQuantity, byte[] RegisterValue);
	/// <summary>
	/// Raised on the worker thread for failures during an exchange, but on the caller's thread when
	/// Request finds a request still running.
	/// </summary>
	public delegate void ErrorReceivedEventHandler(int ErrorCode);

	public class DorveLia
	{
		/// <summary>
		/// Codes 1 to 11 match the Modbus exception codes a slave returns in an error reply. Codes
		/// from 1000 up are raised by this class itself. Callers only ever see the int value.
		/// </summary>
		private enum ErrCodeList
		{
			IllegalFunction = 1,			//不正Function Code
			IllegalDataAddress = 2,			//不正Data Address
			IllegalDataValue = 3,			//不正Data値
			SlaveDeviceFailure = 4,	//Server異常
			Acknowledge = 5,				//Master ＝＞ Server Process長い
			SlaveDeviceBusy = 6,			//Server Process中
			MemoryParityError = 8,			//メモリーパリティーエラー
			GatewayPathUnavailable = 10,		//Gatawayパス無し
			GatewayTargetDeviceFailedToRespond = 11,	//Gateway先不正

			BadPropatyData = 1000,			//制御文字設定不正
			BadPortOpen = 1010,				//Port Open 失敗
			BadPortInvalid = 1011,	//指定COMポートが存在しない
			BadPortIsOpen = 1012,			//すでに指定ポートは使用中でした
			BadSendMessageMake = 1020,	//送信電文生成失敗
			BadReceiveData = 1021,		//受信データ不正
			BadReceiveTimeout = 1022,		//受信時タイムアウト
			NowBusy = 1030,					//Threadが実行中だった為、処理の実行が異常終了
		}


	 #region プロパティ定義

		public event DataReceivedEventHandler DataReceived;
		public event ErrorReceivedEventHandler ErrorReceived;

		/// <summary>
		/// Shared by the worker thread and the public members. Connect configures and opens it, and
		/// Disconnect closes it.
		/// </summary>
		private SerialPort m_SerialPort=new SerialPort();

		/// <summary>
		/// 受信データ格納DataConvertクラスのインスタンスを定義
		/// </summary>
		private DataConvertLibrary DataConvert=new DataConvertLibrary();


		/// <summary>
		/// 無音状態と確認する時間をms単位で指定（ポートのBaudrateを元に自動計算する）
		/// </summary>
		private int m_SilentIntervalTime=100;


		/// <summary>
		/// デバイスから応答を得られる時間をms単位で指定
		/// </summary>
		private int m_ReceiveWaitIntervalTime=10;


		/// <summary>
		/// 通信タイムアウト時間をms単位で指定
		/// </summary>
		private int m_CommunicationTimeout=1000;


		/// <summary>
		/// DorveLia の新しいインスタンスを初期化します
		/// </summary>
		public DorveLia()
		{
			// With a private handler always attached, neither event is ever empty, so it can be
			// raised without a null check.
			DataReceived+=Dummy_DataReceived;
			ErrorReceived+=Dummy_ErrorReceived;

			// The port's own DataReceived event only fires once this many bytes arrive. Receive
			// does not use that event; it polls BytesToRead instead.
			m_SerialPort.ReceivedBytesThreshold=4096;
		}





		/// <summary>
		/// シリアルポートの名前を取得設定する
		/// </summary>
		public string PortName
		{
			// The setter does nothing; the getter reads the live port setting, which only Connect
			// changes. The same holds for the other port properties below.
			set{}
			get{ return m_SerialPort.PortName;}
		}



		/// <summary>
		/// シリアル通信のBaudrateを設定する
		/// </summary>
		public int Baudrate
		{
			set{}
			get{ return m_SerialPort.BaudRate;}
		}



		/// <summary>
		/// シリアル通信のパリティチェック方式を取得設定する
		/// </summary>
		public System.IO.Ports.Parity Parity
		{
			set{}
			get{ return m_SerialPort.Parity;}
		}



		/// <summary>
		/// シリアル通信のデータビットをを取得設定する
		/// </summary>
		public int DataBits
		{
			set{}
			get{ return m_SerialPort.DataBits;}
		}



		/// <summary>
		/// シリアル通信のストップビット数をを取得設定する
		/// </summary>
		public System.IO.Ports.StopBits StopBits
		{
			set{}
			get{ return m_SerialPort.StopBits;}
		}



		/// <summary>
		/// 無音状態と確認する時間をms単位で取得する(3.5byte分を自動計算する)
		/// </summary>
		public int SilentIntervalTime
		{
			// The value is recalculated from the baud rate each time Connect opens the port. Until
			// then it keeps its initial 100 ms.
			set{}
			get{return m_SilentIntervalTime;}
		}


		/// <summary>
		/// 無音状態と確認する時間をms単位で計算する
		/// </summary>
		private int SilentInterval_Calc( int Baudrate)
		{
			decimal CalcBaudrate;
			CalcBaudrate = Baudrate/8;
			// Baudrate/8 is integer division, giving bytes per second. The result is ms per byte
			// rounded to 0.1, times 3.5 and rounded up. At 9600 baud that is 1200 B/s, 0.8 ms per
			// byte and 2.8, ceiled to 3 ms. At 1200 baud it is 6.7 ms per byte and 23.45, so 24
			// ms.
			CalcBaudrate = Math.Round(1000/CalcBaudrate,1);
			CalcBaudrate = Math.Ceiling(CalcBaudrate*3.5m);
			if (CalcBaudrate <= 0) CalcBaudrate = 1;

			return (int)CalcBaudrate;
		}



		/// <summary>
		/// デバイスとの通信において、デバイスから応答を得るまでの時間をms単位で取得設定する(初期値:10ms)
		/// </summary>
		public int ReceiveWaitIntervalTime
		{
			set{m_ReceiveWaitIntervalTime = value;}
			get{return m_ReceiveWaitIntervalTime;}
		}


		/// <summary>
		/// デバイスとの通信において、応答がタイムオーバーと判断する時間をms単位で取得設定する(初期値:1000ms)
		/// </summary>
		public int CommunicationTimeout
		{
			set{m_CommunicationTimeout = value;}
			get{return m_CommunicationTimeout;}
		}



		/// <summary>
		/// ポートのOpen状態を取得設定する
		/// </summary>
		public bool IsOpen
		{
			set{}
			get{return m_SerialPort.IsOpen;}
		}

	 #endregion プロパティ定義





	 #region シリアルポート処理

		/// <summary>
		/// 指定したポートをオープンする
		/// </summary>
		/// <param name="PortName">シリアルポート名</param>
		/// <param name="Baudrate">ボーレート</param>
		/// <param name="Parity">パリティチェック方式</param>
		/// <param name="DataBits">データビット</param>
		/// <param name="StopBits">ストップビット数</param>
		public int Connect(	string PortName,
					  int Baudrate,
					  System.IO.Ports.Parity Parity,
					  int DataBits,
					  System.IO.Ports.StopBits StopBits)
        {
			// Returns 0 on success. Otherwise it returns an ErrCodeList value and does not raise
			// ErrorReceived.
			int ErrWork = 0;

			//Portが開いている場合、ここで処理を抜け、エラーコードを返す
			if (m_SerialPort.IsOpen) 
			{
				// The open port is left as it is, so its settings cannot be changed by a second
				// Connect while it is open.
				ErrWork = (int)ErrCodeList.BadPortIsOpen;
				return ErrWork;
			}

			//シリアルポートのプロパティをセットアップする
			try
			{
				m_SerialPort.PortName   = PortName;
				m_SerialPort.BaudRate   = Baudrate;
				m_SerialPort.Parity     = Parity;
				m_SerialPort.DataBits   = DataBits;
				m_SerialPort.StopBits   = StopBits;
			}
			catch
			{
				// Any exception while assigning a setting maps to BadPropatyData, such as a baud
				// rate of zero or below. The port stays closed.
				ErrWork = (int)ErrCodeList.BadPropatyData;
				return ErrWork;
			}

			//Portを開く
			try
			{
				// The silent interval is recalculated only once Open has succeeded. If Open fails,
				// the previous value stays.
				m_SerialPort.Open();
				//指定されたBaudrateとポートが無ければ続けて例外処理を行う

				m_SilentIntervalTime=SilentInterval_Calc(m_SerialPort.BaudRate);
				//3.5byte分の時間に相当するmsを自動再計算する

			}
			catch(System.ArgumentOutOfRangeException)
			{ ErrWork = (int)ErrCodeList.BadPropatyData;}
			catch(System.ArgumentException)
			{ ErrWork = (int)ErrCodeList.BadPropatyData;}
			catch(System.IO.IOException)
			{ ErrWork = (int)ErrCodeList.BadPortInvalid;}
			catch(System.UnauthorizedAccessException)
			{ ErrWork = (int)ErrCodeList.BadPortInvalid;}
			return ErrWork;
        }



		/// <summary>
		/// オープンされているポートを閉じる
		/// </summary>
		public void Disconnect()
		{
			//オープンされている場合のみ実行
			if(m_SerialPort.IsOpen)
			{
				//スレッド起動中ならば終了を待つ（CommunicationTimeoutで終了する。イベント内からの呼出しは待たない)
				if(ThreadCOM != null && ThreadCOM.IsAlive && ThreadCOM != Thread.CurrentThread) ThreadCOM.Join();
				
				//ここから COMポートのクローズ処理
				m_SerialPort.Close();
			}
		}

	 #endregion シリアルポート処理






		/// <summary>
		/// Empty handler that keeps the event non-empty; it is attached by the constructor.
		/// </summary>
		private void Dummy_DataReceived(
							int FunctionCode,
							int RegisterNo,
							int RegisterQuantity,
							byte[] RegisterValue)
		{
		}


		private void Dummy_ErrorReceived(int ErrorCode)
		{
		}




//******** 以下　通信処理関数 ***********************************************************************






	 #region 内部クラス変数定義



		/// <summary>
		/// 受信を行うスレッドを定義
		/// </summary>
		private System.Threading.Thread ThreadCOM;


		/// <summary>
		/// データ要求時に設定される、デバイスのアドレス(局番号)
		/// </summary>
		private int m_DeviceAddress;


		/// <summary>
		/// データ要求時に設定される、ファンクションコード
		/// </summary>
		private int m_FunctionCode;


		/// <summary>
		/// データ要求時に設定される、開始デバイス番号
		/// </summary>
		private int m_RegisterNo;


		/// <summary>
		/// データ要求時に設定される、デバイスの数量
		/// </summary>
		private int m_RegisterQuantity;


		/// <summary>
		/// データ書込時に設定される、数量
		/// </summary>
		private int m_WriteByteCount;


		/// <summary>
		/// データ書込時に設定される、デバイスのデータ
		/// </summary>
		private byte[] m_WriteRegisterValues;


		/// <summary>
		/// 送信用メッセージをバイト配列で取得
		/// </summary>
		private byte[] m_SendMessage;


		/// <summary>
		/// 受信用メッセージをバイト配列で取得
		/// </summary>
		private byte[] m_ReceiveMessage;

	 #endregion





	 #region 通信関数



		/// <summary>
		/// 要求受付処理(データ書込時)
		/// </summary>
		/// <param name="FunctionCode">ファンクションコード（３：holding Register read)</param>
		/// <param name="DeviceAddress">デバイスのアドレス(局番)</param>
		/// <param name="RegisterNo">開始デバイス番号</param>
		/// <param name="RegisterQuantity">デバイスの数量</param>
		/// <param name="WriteByteCount">データ書込時の数量</param>
		/// <param name="WriteRegisterValue">データ書込時のデバイスのデータ</param>
		public void Request(int DeviceAddress, int FunctionCode, int RegisterNo, 
							  int RegisterQuantity, int WriteByteCount, byte[] WriteRegisterValue)
		{
			//実行中ならばエラーを返して
			if(ThreadCOM != null && ThreadCOM.IsAlive)
			{
				ErrorReceived((int)ErrCodeList.NowBusy);
				return;
			}

			//データの引渡し
			m_DeviceAddress=DeviceAddress;
			// The worker thread reads these fields after Start, so they must be set before the
			// thread starts. A new request cannot overwrite them mid-exchange because of the busy
			// check above.
			m_FunctionCode=FunctionCode;
			m_RegisterNo=RegisterNo;
			m_RegisterQuantity=RegisterQuantity;
			m_WriteByteCount=WriteByteCount;
			m_WriteRegisterValues = WriteRegisterValue;

			//Do メソッド命令の実行（データ書込）
			ThreadCOM = new System.Threading.Thread(new System.Threading.ThreadStart(Communication));
			ThreadCOM.Start();
		}


		/// <summary>
		/// 要求受付処理 Overload①(データ読込時)
		/// </summary>
		/// <param name="FunctionCode">ファンクションコード（３：holding Register read)</param>
		/// <param name="DeviceAddress">デバイスのアドレス(局番)</param>
		/// <param name="RegisterNo">開始デバイス番号</param>
		/// <param name="RegisterQuantity">デバイスの数量</param>
		public void Request(int DeviceAddress, int FunctionCode, int RegisterNo, int RegisterQuantity)
		{
			//実行中ならばエラーを返して
			if(ThreadCOM != null && ThreadCOM.IsAlive)
			{
				ErrorReceived((int)ErrCodeList.NowBusy);
				return;
			}

			//データの引渡し
			m_DeviceAddress=DeviceAddress;
			// The write fields keep whatever an earlier write request left in them; DataFrameMake
			// reads them only for function 16.
			m_FunctionCode=FunctionCode;
			m_RegisterNo=RegisterNo;
			m_RegisterQuantity=RegisterQuantity;

			//Do メソッド命令の実行（データ読込）
			ThreadCOM = new System.Threading.Thread(new System.Threading.ThreadStart(Communication));
			ThreadCOM.Start();
		}


		/// <summary>
		/// Threadが実行中ならばTrue
		/// </summary>
		public bool IsBusy
		{
			set{}
			get
			{
				bool retCode = false;
				// True from Request until Communication returns, whether it ended by success or by
				// an error.
				if(ThreadCOM != null && ThreadCOM.IsAlive) retCode = true;
				return(retCode);
			}
		}


		/// <summary>
		/// 動作確認用に送信メッセージをバイト配列で取得
		/// </summary>
		public byte[] SendMessage
		{
			set{}
			// Set only after a successful Send, so it keeps the previous frame when frame building
			// or sending fails.
			get{ return m_SendMessage;}
		}


		/// <summary>
		/// 動作確認用に受信メッセージをバイト配列で取得
		/// </summary>
		public byte[] ReceiveMessage
		{
			set{}
			// Set as soon as Receive succeeds, before DataAnalysis runs, so a reply that later
			// fails its checks can still be inspected here.
			get{ return m_ReceiveMessage;}
		}


		/// <summary>
		/// 受信バッファにあるデータ数
		/// </summary>
		public int ReceiveBufferCount
		{
			set{}
			get
			{
				int ret=0;
				// Any exception from BytesToRead, such as one from a port that is not open,
				// reports 0.
				try{ ret = m_SerialPort.BytesToRead;}
				catch
				{
					ret=0;
				}
				return ret;
			}
		}




		/// <summary>
		///  通信関数
		/// </summary>
		private void Communication()
		{

			//BadxxxxStatus用のエラーコード作業用変数
			int ErrWork=0;

		 #region 送信メッセージ作成処理

			byte[] SendMessageWork;
			// Each stage returns 0 or an error code. The first nonzero code is reported once, and
			// the exchange stops without reaching the later stages.
			ErrWork=SendMessageMake(out SendMessageWork);
			if(ErrWork != 0)
			{
				ErrorReceived(ErrWork);
				return;
			}

		 #endregion


		 #region 送信処理

			ErrWork=Send(SendMessageWork);
			if(ErrWork != 0)
			{
				ErrorReceived(ErrWork);
				return;
			}
			//取得した送信用メッセージを代入
			m_SendMessage = SendMessageWork;
		 #endregion


		 #region 受信処理

			byte[] ReceiveDataWork;
			ErrWork=Receive(out ReceiveDataWork);
			if(ErrWork != 0)
			{
				ErrorReceived(ErrWork);
				return;
			}
			//取得した受信用メッセージを代入
			m_ReceiveMessage = ReceiveDataWork;

		 #endregion


		 #region 受信データ解析処理

			byte[] RegisterValueWork=null;
			ErrWork=DataAnalysis(ReceiveDataWork , out RegisterValueWork);
			if(ErrWork != 0)
			{
				ErrorReceived(ErrWork);
				return;
			}

			// Passes the request's own function code, register number and quantity, not values
			// read from the reply.
			DataReceived(m_FunctionCode, m_RegisterNo, m_RegisterQuantity, RegisterValueWork);

		 #endregion

		}

	 #endregion


	 #region 送信・メッセージ作成関数


		/// <summary>
		/// 送信用メッセージを作成する関数
		/// </summary>
		/// <param name="SendMessage">送信用メッセージ配列の格納先</param>
		/// <returns></returns>
		private int SendMessageMake(out byte[] SendMessage)
		{
			//Out引数の初期化
			SendMessage=new byte[1];


			int ErrWork = 0;


			//送信データ部生成
			byte[] DataFrame;
			ErrWork=DataFrameMake(out DataFrame);
			if(ErrWork != 0) return ErrWork;


			//*****送信電文部生成*****
			int SendMessageLength=2+DataFrame.Length+2;
			// Layout is address, function code, data part and CRC, so the frame is 4 bytes longer
			// than the data part. For example, reading 2 holding registers from register 1 of
			// device 1 gives 01 03 00 00 00 02 and then the two CRC bytes.
			byte[] SendMessageWork=new byte[SendMessageLength];
			int j=0;

			//ファンクションコード以降をServerへ送信（PLC通信アドレスはModbusでは相当なし）
			SendMessageWork[j]=(byte)m_DeviceAddress;	j++;
			SendMessageWork[j]=(byte)m_FunctionCode;	j++;
			foreach(byte work in DataFrame){SendMessageWork[j]=work;	j++;}

			// CRC_Make returns the high byte first. The swap puts the low byte first, as Modbus
			// RTU sends its CRC.
			byte[] SwapWork=DataConvert.ByteSwap(CRC_Make(SendMessageWork, SendMessageLength-2));

			//CRC
			SendMessageWork[j]=SwapWork[0];	j++;
			SendMessageWork[j]=SwapWork[1];
			SendMessage=SendMessageWork;

			return ErrWork;
		}


		/// <summary>
		/// 送信用メッセージのデータ部を作成する関数
		/// </summary>
		/// <param name="DataFrame">送信用メッセージのデータ部</param>
		/// <returns></returns>
		private int DataFrameMake(out byte[] DataFrame)
		{
			//Out引数の初期化
			DataFrame=new byte[1];

			int ErrWork = 0;
			byte[] DeviceInfo=new byte[1];


			//***** 送信データ部生成 *****
			if(m_FunctionCode == 3) //Holding Resister Data
			{
				int MessageLength=4;

				DeviceInfo=new byte[MessageLength];
				int i=0;

				// Register numbers are 1-based here and sent 0-based: RegisterNo 1 goes out as 00
				// 00, and 257 as 01 00. WordToByte puts the high byte first.
				byte[] ByteWork=DataConvert.WordToByte((uint)(m_RegisterNo-1));
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];	i++;

				ByteWork=DataConvert.WordToByte((uint)m_RegisterQuantity);
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];
			}
			else 
			if(m_FunctionCode == 4) //Input Resister Data
			{
				int MessageLength=4;

				DeviceInfo=new byte[MessageLength];
				int i=0;

				byte[] ByteWork=DataConvert.WordToByte((uint)(m_RegisterNo-1));
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];	i++;

				ByteWork=DataConvert.WordToByte((uint)m_RegisterQuantity);
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];
			}
			else
			if(m_FunctionCode == 16) //Preset Multiple Register
			{
				// Two address bytes, two quantity bytes, a byte count, then the values. Writing 2
				// registers with WriteByteCount 4 gives 9 data bytes and a 13-byte frame.
				int MessageLength = 5 + m_WriteByteCount;

				DeviceInfo=new byte[MessageLength];
				int i=0;

				byte[] ByteWork=DataConvert.WordToByte((uint)(m_RegisterNo-1));
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];	i++;

				ByteWork=DataConvert.WordToByte((uint)m_RegisterQuantity);
				DeviceInfo[i]=ByteWork[0];	i++;
				DeviceInfo[i]=ByteWork[1];	i++;


				DeviceInfo[i] = (byte)m_WriteByteCount;	i++;

				for(int j=0; j < m_WriteByteCount; j++)
				{
					// Copies WriteByteCount bytes from the caller's array, which must hold at
					// least that many.
					DeviceInfo[i] = m_WriteRegisterValues[j]; i++;
				}
			}
			else
			{
				// Any other function code is refused here, so no frame is sent. This also means
				// only 3, 4 and 16 ever reach DataAnalysis.
				ErrWork = (int)ErrCodeList.BadSendMessageMake;
			}

			DataFrame=DeviceInfo;

			return ErrWork;
		}


		/// <summary>
		/// 要求受付処理（送信電文部作成後）
		/// </summary>
		/// <param name="SendMessage">送信電文部</param>
		private int Send(byte[] SendMessage)
		{
			int ErrWork=0;

			try
			{
				// The pause before writing keeps the line silent for at least 3.5 character times,
				// so the slave sees a new frame. DiscardInBuffer drops stale bytes, so Receive
				// sees only the reply.
				Thread.Sleep(m_SilentIntervalTime);
				m_SerialPort.DiscardInBuffer();
				m_SerialPort.Write(SendMessage , 0, SendMessage.Length);
				// This second pause keeps the gap after the frame and also delays the start of
				// Receive.
				Thread.Sleep(m_SilentIntervalTime);
			}
			catch(System.IO.IOException)
			{ ErrWork = (int)ErrCodeList.BadPortOpen;}
			catch(System.InvalidOperationException)
			{ ErrWork = (int)ErrCodeList.BadPortInvalid;}
			catch(System.UnauthorizedAccessException)
			{ ErrWork = (int)ErrCodeList.BadPortInvalid;}

			return ErrWork;
		}

	 #endregion 送信・作成用メッセージ作成関数





	 #region 受信関連関数


		/// <summary>
		/// 受信時の処理 
		/// </summary>
		/// <param name="ReceiveData">受信したデータのバイト配列</param>
		private int Receive(out byte[] ReceiveData)
		{
			int ErrWork = 0;

			//Out引数の初期化
			ReceiveData = new byte[1];
			byte[] ReceiveDataWork=new byte[1];
			byte[] BufferWork=new byte[1];

			int BufferWorkPoint=0;
			// CurrentTime starts equal to StartTime, so the first timeout check always passes.
			// Later checks use the time taken at the end of the previous pass.
			int CurrentTime = Environment.TickCount;
			int StartTime = Environment.TickCount;	//初期時間の取得
			int WaitTime= Environment.TickCount;	//WaitTime初期値（最終データ受信時間）
			bool DataReceiveFlag=false;

			int intDataCount=0;


			Thread.Sleep(m_SilentIntervalTime);


			//受信電文の待ち
			do
			{
				// The timeout counts from the start of Receive, not from the last byte, so a reply
				// still arriving after CommunicationTimeout also ends with BadReceiveTimeout. A
				// negative difference, seen when TickCount wraps, is treated as a timeout too.
				if((CurrentTime - StartTime) >= CommunicationTimeout |
					(CurrentTime - StartTime) < 0)
				{
					ErrWork=(int)ErrCodeList.BadReceiveTimeout;
					return ErrWork;
				}

				//処理開始
				intDataCount=m_SerialPort.BytesToRead ;

				if(intDataCount>0)
				{
					try
					{
						BufferWork=new byte[intDataCount];
						m_SerialPort.Read(BufferWork, 0,intDataCount);
						DataReceiveFlag = true;
					}
					catch
					{
						// Any read failure ends the exchange as BadPortInvalid, and the bytes
						// gathered so far are discarded.
						ErrWork = (int)ErrCodeList.BadPortInvalid;
						return ErrWork;
					}

					//受信してきた数に応じてバイト配列のサイズを変えながら内容を格納
					ReceiveDataWork.CopyTo(ReceiveDataWork=new byte[BufferWorkPoint + intDataCount],0);
					foreach(byte work in BufferWork)
					{
						ReceiveDataWork[BufferWorkPoint]=work;
						BufferWorkPoint ++;
					}

					//最終データを受信した時間
					WaitTime = Environment.TickCount;	//最終データ受信時間の取得
				}

				//次回の差の計算用
				CurrentTime = Environment.TickCount;

				//1ms 置いておかないと、結構残念な事になります。
				System.Threading.Thread.Sleep(1);
			}while((m_SerialPort.BytesToRead != 0) || ((CurrentTime - WaitTime) <= (SilentIntervalTime + m_ReceiveWaitIntervalTime)) || (DataReceiveFlag == false));

			ReceiveData = ReceiveDataWork;

			return ErrWork;
		}


		/// <summary>
		///  受信データ解析処理
		/// </summary>
		/// <param name="ReceiveData">受信したデータのバイト配列</param>
		/// <param name="RegisterValue">取得したレジスタの配列格納先</param>
		private int DataAnalysis(byte[] ReceiveData, out byte[] RegisterValue)
		{
			int ErrWork=0;

			//Out引数の初期化
			RegisterValue=new byte[1];
			// Stays a one-byte zero array unless the reply is for function 3 or 4.
			byte[] RegisterValueWork=new byte[1];

			//全体サイズが５バイト未満はエラー
			if(ReceiveData.Length < 5)
			{
				// Five bytes is the shortest valid reply, an exception reply: address, function,
				// code and two CRC bytes.
				ErrWork=(int)ErrCodeList.BadReceiveData;
				return ErrWork;
			}

			//CRC部の取得(0:下位、1:上位)
			byte[] CRC={ReceiveData[ReceiveData.Length - 1], ReceiveData[ReceiveData.Length - 2]};

			//CRC計算
			byte[] CalcCRC=CRC_Make(ReceiveData, ReceiveData.Length - 2);

			//CRC比較
			if(CRC[0] != CalcCRC[0] | CRC[1] != CalcCRC[1])
			{
				ErrWork=(int)ErrCodeList.BadReceiveData;
				return ErrWork;
			}

			//ファンクションコードの取得
			byte FunctionCode = ReceiveData[1];

			//Modbus異常応答のチェック
			// An exception reply is checked before the address check. It returns the slave's
			// exception code (1 to 11 in ErrCodeList) as the error, while local failures use codes
			// of 1000 and above.
			if((FunctionCode & 0x80) == 0x80)
			{
				ErrWork=ReceiveData[2];
				return ErrWork;
			}
			else
			{
				//ファンクションコードが送信時とは違う場合はエラー
				if(FunctionCode != (byte)m_FunctionCode)
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}
			}


			//Device Addressが送信時とは違う場合はエラー
			byte DeviceAddress = ReceiveData[0];

			// The address is checked after the function code, so an exception reply is reported
			// even if its address differs.
			if(DeviceAddress != (byte)m_DeviceAddress)
			{
				ErrWork=(int)ErrCodeList.BadReceiveData;
				return ErrWork;
			}


			int RegisterSize;
			int i;


			if(FunctionCode == 3)//HoldingRegsiterデータ読み込み
			{
				//送信したBYTE数 か調べる
				RegisterSize=ReceiveData[2];

				// The byte count must be twice the requested quantity. For 2 registers it must be
				// 4, and the whole reply is then 9 bytes.
				if(RegisterSize.Equals(m_RegisterQuantity*2)==false)
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}


				//受信用バイト配列を格納用に再定義
				RegisterValueWork=new byte[RegisterSize];

				try
				{
					//例外処理する前に受信バイト数を確認する
					for(i=0;i<RegisterSize;i++)
					{
						// Register data starts after address, function and byte count. A reply
						// shorter than the byte count claims raises IndexOutOfRangeException,
						// which the catch turns into BadReceiveData.
						RegisterValueWork[i]=ReceiveData[i + 3];
					}
				}
				catch
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}
			}
			else
			if(FunctionCode == 4)//InputRegsiterデータ読み込み
			{
				//送信したBYTE数 か調べる
				RegisterSize=ReceiveData[2];

				if(RegisterSize.Equals(m_RegisterQuantity*2)==false)
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}


				//受信用バイト配列を格納用に再定義
				RegisterValueWork=new byte[RegisterSize];

				try
				{
					//例外処理する前に受信バイト数を確認する
					for(i=0;i<RegisterSize;i++)
					{
						RegisterValueWork[i]=ReceiveData[i + 3];
					}
				}
				catch
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}
			}
			else
			if(FunctionCode==16)//マルチレジスタデータ書き込み
			{
				//レジスタ番号を確認し送信したBYTE数 か調べる
				int DeviceNo;
				// A function 16 reply echoes the 0-based start address and the quantity. Adding 1
				// returns the address to the 1-based numbering used in Request.
				DeviceNo = DataConvert.ByteToInt16(ReceiveData[2],ReceiveData[3]);
				if((DeviceNo + 1) != m_RegisterNo)
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;			
				}

				int RegisterQuantity;
				RegisterQuantity = DataConvert.ByteToInt16(ReceiveData[4],ReceiveData[5]);
				if(RegisterQuantity != m_RegisterQuantity)
				{
					ErrWork=(int)ErrCodeList.BadReceiveData;
					return ErrWork;
				}
			}


			RegisterValue=RegisterValueWork;

			return ErrWork;
		}

	 #endregion 受信関連関数



	 #region CRC生成

		/// <summary>
		/// 文字配列からCRCを作成する処理
		/// </summary>
		/// <param name="ByteData"></param>
		/// <param name="DataNumber"></param>
		/// <returns></returns>
		private byte[] CRC_Make(byte[] ByteData , int DataNumber)
		{
			// CRC-16 as used by Modbus: start at 0xFFFF and, for each byte, XOR it in and shift
			// right 8 times, XOR-ing 0xA001 whenever a 1 bit is shifted out. The value never
			// exceeds 16 bits.
			uint CrcData = 0xffff;

			for ( int i = 0 ; i <= DataNumber - 1 ; i ++)
			{
				CrcData ^= ByteData[i];
				for(int k = 1 ; k <= 8 ; k ++)
				{
					if((CrcData & 0x01) == 0x01)
					{
						CrcData >>= 1;
						CrcData ^= 0xA001;
					}
					else
						CrcData >>= 1;
				}
			}
			// Covers only the first DataNumber bytes, so a received frame can be checked without
			// its own CRC bytes.
			return DataConvert.WordToByte(CrcData);
		}

	 #endregion
	}


	#region ModbusRTUデータ変換

	/// <summary>
	/// データ変換クラス
	/// </summary>
	public class DataConvertLibrary
	{
		/// <summary>
		/// バイトの配列からシングルに変換する
		/// </summary>
		/// <param name="ByteData">変換するバイト配列</param>
		/// <param name="StartPoint">4要素の開始位置</param>
		/// <returns></returns>
		public float ByteToFloat( byte[] ByteData , int StartPoint)
		{
			// Treats the 4 bytes as two big-endian registers, with the second register as the high
			// word. The reordered bytes are little-endian, so the result matches a little-endian
			// machine.
			byte[] ByteWork = new byte[4]{ByteData[StartPoint+1],ByteData[StartPoint],
											 ByteData[StartPoint+3],ByteData[StartPoint+2]};
			return(BitConverter.ToSingle(ByteWork,0));
		}


		/// <summary>
		/// 4個のバイト配列から整数に変換する
		/// </summary>
		/// <param name="ByteData">変換するバイト配列</param>
		/// <param name="StartPoint">4要素の開始位置</param>
		/// <returns></returns>
		public int ByteToDecimal( byte[] ByteData , int StartPoint)
		{
			// Same word order as ByteToFloat: bytes 00 01 00 00 give 1. Hex values of 0x80000000
			// and above parse as negative numbers, for example FFFFFFFF gives -1.
			string StringWork =	ByteData[StartPoint+2].ToString("X2")+
								ByteData[StartPoint+3].ToString("X2")+
								ByteData[StartPoint+0].ToString("X2")+
								ByteData[StartPoint+1].ToString("X2");
			return(int.Parse(StringWork,System.Globalization.NumberStyles.HexNumber));
		}


		/// <summary>
		/// バイトの配列からストリングに変換する
		/// </summary>
		/// <param name="ByteData">変換するバイト配列</param>
		/// <param name="StartPoint">変換する開始位置</param>
		/// <param name="EndPoint">変換する終了位置</param>
		/// <returns></returns>
		public string ByteToText(byte[] ByteData, int StartPoint, int EndPoint)
		{
			// EndPoint is exclusive: bytes from StartPoint up to EndPoint minus 1 are taken.
			int WordNumber = EndPoint - StartPoint;
			int ReturnWordCount = 0;

			//*****取り出すべき配列長さの決定と代入
			byte[] ByteWork = new byte[WordNumber];
			int i;
			for(i = StartPoint ; i < EndPoint ; i++)
			{
				ByteWork[ReturnWordCount] = ByteData[i];
				ReturnWordCount ++;
			}
			if(ByteWork.Length % 2 != 0)
			{
				// An odd count gets one 0x14 byte appended, so the swap loop always has pairs.
				ByteWork.CopyTo(ByteWork=new byte[ByteWork.Length+1],0);

				ByteWork[ByteWork.Length - 1]= 0x14;
			}


			//*****配列の文字化
			byte UpperByte=0x00;
			byte LowerByte=0x00;
			string SwapWord="";
			string ConvString="";
			for(i=0 ; i < ByteWork.Length ; i += 2)
			{
				// Within each pair the second byte is emitted first, so bytes 0x42, 0x41 give
				// "AB". Each byte becomes one char directly, with no text encoding.
				UpperByte =ByteWork[i + 1];
				LowerByte =ByteWork[i];
				SwapWord=((char)UpperByte).ToString()+((char)LowerByte).ToString();
				ConvString+=SwapWord;
			}
			return(ConvString);
		}


		/// <summary>
		/// ２個のバイト配列から整数の値に変換する
		/// </summary>
		/// <param name="HiByte"></param>
		/// <param name="LoByte"></param>
		/// <returns></returns>
		public int ByteToInt16(byte HiByte , byte LoByte)
		{
			// Always yields 0 to 65535 with no sign: 0x12, 0x34 give 4660, and 0xFF, 0xFF give
			// 65535.
			string StringWork =	HiByte.ToString("X2")+LoByte.ToString("X2");

			return int.Parse(StringWork,System.Globalization.NumberStyles.HexNumber);
		}


		/// <summary>
		/// 整数の値をバイト配列に変換する
		/// </summary>
		/// <param name="WordData">変換する整数の値</param>
		/// <returns></returns>
		public Byte[] WordToByte(uint WordData)
		{
			byte[] ByteData;
			ByteData = BitConverter.GetBytes(WordData);

			// Returns bits 8 to 15, then bits 0 to 7, on a little-endian machine; the upper 16
			// bits are dropped. For example, 0x1234 gives 12 34.
			byte[] ReturnByteData ={ByteData[1],ByteData[0]};
			return ReturnByteData;
		}
		
		
		/// <summary>
		/// シングル浮動小数点型の値をバイト配列に変換する
		/// </summary>
		/// <param name="FloatData">変換するシングル浮動小数点型の値</param>
		/// <returns></returns>
		public byte[] FloatToByte(Single FloatData)
		{
			byte[] ByteData;
			ByteData = BitConverter.GetBytes(FloatData);

			// Reverse of ByteToFloat: the low word comes first, with each word big-endian.
			byte[] ReturnByteData ={ByteData[1],ByteData[0],ByteData[3],ByteData[2]};
			return ReturnByteData;
		}


		/// <summary>
		/// 整数の値をバイト配列に変換する
		/// </summary>
		/// <param name="DecimalData">変換する整数の値</param>
		/// <returns></returns>
		public byte[] DecimaToByte(int DecimalData)
		{
			byte[] ByteData;
			ByteData = BitConverter.GetBytes(DecimalData);

			// Reverse of ByteToDecimal: 1 gives 00 01 00 00.
			byte[] ReturnByteData ={ByteData[1],ByteData[0],ByteData[3],ByteData[2]};
			return ReturnByteData;
		}


		/// <summary>
		/// バイト配列のバイト位置の入替を行う
		/// </summary>
		/// <param name="SwapData">入替を行うバイト配列</param>
		/// <returns></returns>
		public byte[] ByteSwap(byte[] SwapData)
		{
			byte ByteWork;

			// Swaps the first two bytes in place and returns the same array, so the caller's array
			// changes too.
			ByteWork = SwapData[0];
			SwapData[0] = SwapData[1];
			SwapData[1] = ByteWork;

			return SwapData;
		}

	}
	#endregion

}
