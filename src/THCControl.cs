using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using ZennoRix.Devices;
using ZennoRix.Tools;
using ZennoRix.Communication;

namespace ZennoRix.THC
{
	/// <summary> ОСНОВНОЙ КЛАСС ДЛЯ РАБОТЫ С КЛИЕНТАМИ </summary>
	public partial class THCControl
	{
		#region ===== ПЕРЕМЕННЫЕ КЛАССА =====

		/// <summary> ССЫЛКА НА ПРИЕМИК UDP-ПАКЕТОВ </summary>
		private UdpClient	udpRecieveSocket;
		/// <summary> ССЫЛКА НА РЕЗУЛЬТАТ ЗАПУСКА ФОНОВОГО ПОТОКА ПРИЁМА</summary>
		private IAsyncResult	recieveResult;
		/// <summary> ССЫЛКА НА АДРЕС УСТРОЙСТВА</summary>
		private IPAddress	IP;
		/// <summary> ТЕКУЩЕЕ СОСТОЯНИЕ КЛАССА</summary>
		private ConnectionState	currentMode;

		/// <summary> ССЫЛКА НА ЛОГГЕР (ДЛЯ ВНЕШНЕГО ТЕСТИРОВАНИЯ) </summary>
		private THCLogger pLogger;

		/// <summary> ДОПОЛНИТЕЛЬНЫЙ ПОТОК ДЛЯ СОЗДАНИЯ ЛОГГЕРА </summary>
		private Thread pThread;

		#endregion

		#region ---!--- Обработчики входящих событий ---!---

		/// <summary> ДЕЛЕГАТ-СОБЫТИЕ ДЛЯ ОБРАБОТКИ ДАННЫХ </summary>
		private ReceiveDataDelegate OnRecieveData;

		/// <summary> Событие при получении данных. </summary>
		public event ReceiveDataDelegate OnReceive
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			add
			{
				ReceiveDataDelegate current,original,updated;
				current = OnRecieveData;
				do
				{
					original = current;
					updated = (ReceiveDataDelegate)System.Delegate.Combine(original,value);
					// Lock-free add: the delegate is swapped in only if the field still holds the
					// value read, otherwise the loop retries with the newer list. Concurrent
					// subscribers then never lose one another.
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveData,updated,original);
				}
				while ((object)current!=(object)original);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			remove
			{
				ReceiveDataDelegate current,original,updated;
				current = OnRecieveData;
				do
				{
					original = current;
					// Lock-free remove, the same compare-and-swap retry as in add.
					updated = (ReceiveDataDelegate)System.Delegate.Remove(original,value);
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveData,updated,original);
				}
				while ((object)current!=(object)original);
			}
		}

		/// <summary> ДЕЛЕГАТ-СОБЫТИЕ ДЛЯ ОБРАБОТКИ ДАННЫХ О КАЛИБРОВКАХ </summary>
		private ReceiveCalibrationDelegate OnRecieveCalibration;

		/// <summary> Событие при получении данных калибровки. </summary>
		public event ReceiveCalibrationDelegate OnCalibrationData
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			add
			{
				ReceiveCalibrationDelegate current,original,updated;
				current = OnRecieveCalibration;
				do
				{
					original = current;
					updated = (ReceiveCalibrationDelegate)System.Delegate.Combine(original,value);
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveCalibration,updated,original);
				}
				while ((object)current!=(object)original);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			remove
			{
				ReceiveCalibrationDelegate current,original,updated;
				current = OnRecieveCalibration;
				do
				{
					original = current;
					updated = (ReceiveCalibrationDelegate)System.Delegate.Remove(original,value);
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveCalibration,updated,original);
				}
				while ((object)current!=(object)original);
			}
		}

		/// <summary> ДЕЛЕГАТ-СОБЫТИЕ ДЛЯ ОБРАБОТКИ ДАННЫХ ПОЛУЧЕНИЯ СЕРВИСНОЙ ИНФОРМАЦИИ О ДЕВАЙСЕ </summary>
		private ReceiveIdentDelegate OnRecieveIdent;

		/// <summary> Событие при получении данных о номере версии. </summary>
		public event ReceiveIdentDelegate OnIdentData
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			add
			{
				ReceiveIdentDelegate current,original,updated;
				current = OnRecieveIdent;
				do
				{
					original = current;
					updated = (ReceiveIdentDelegate)System.Delegate.Combine(original,value);
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveIdent,updated,original);
				}
				while ((object)current!=(object)original);
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			remove
			{
				ReceiveIdentDelegate current,original,updated;
				current = OnRecieveIdent;
				do
				{
					original = current;
					updated = (ReceiveIdentDelegate)System.Delegate.Remove(original,value);
					current = System.Threading.Interlocked.CompareExchange(ref OnRecieveIdent,updated,original);
				}
				while ((object)current!=(object)original);
			}
		}
		#endregion

		/// <summary> СВОЙСТВО ПЕРЕДЕТ ИНФОРМАЦИЮ О ТОМ, НА СВЯЗИ ДЕВАЙС ИЛИ НЕТ </summary>
		public bool online
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get{  return (currentMode == ConnectionState.Online); }
		}

		public bool connecting
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
			get { return currentMode==ConnectionState.Connect; }
		}

		/// <summary>
		/// КОНСТРУКТОР КЛАССА
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public THCControl(bool a_logging,string a_first_string)
		{
			// создание сокета для приема/отправки данных
			udpRecieveSocket = new UdpClient();

			if (a_logging)
			{
				// The logger is created on a separate thread, so pLogger stays null for a short
				// time and early messages are skipped by the null checks.
				pThread = new Thread(delegate()
				{
					pLogger = new THCLogger("Управляющая служба", a_first_string);
				});
			}

			// The thread exists only when logging was requested.
			if (pThread != null) pThread.Start();
		}

		/// <summary>
		/// КОНСТРУКТОР КЛАССА
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public THCControl(string a_logname,string a_first_string)
		{
			// создание сокета для приема/отправки данных
			udpRecieveSocket = new UdpClient();

			if (a_logname != null)
			{
				pThread = new Thread(delegate()
				{
					pLogger = new THCLogger(a_logname, a_first_string);
				});
			}

			if (pThread != null) pThread.Start();

		}

		/// <summary> ФОНОВЫЙ ПОТОК ДЛЯ ОБЩЕНИЯ ЧЕРЕЗ UDP-КАНАЛ</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public void UDPReaderProc(THCControl instance)
		{
			byte[] data=null;

			IPEndPoint	ep=null;

			if (instance.pLogger != null)
				instance.pLogger.AddString("Клиент запущен...");

			// основной цикл приема пакетов по UDP
			while (true)
			{
				// если отправляем команду закрытия
				if (instance.currentMode == ConnectionState.CloseSession)	break;

				try
				{
					// запуск приема очередного пакета
					IAsyncResult result = instance.udpRecieveSocket.BeginReceive(null, null);

					// ждем локального сигнала, что пришли данные
					if (result.AsyncWaitHandle.WaitOne(1500, false) == false)
					{
						// если поток данных от девайса не идет - закрываем сессию
						if (instance.pLogger != null)
							instance.pLogger.AddString("Клиент не отвечает...");

						// Shutdown sets the state to Closed, not CloseSession, so the loop does
						// not break here; it exits through the exception raised by the closed
						// socket.
						instance.Shutdown();
					}
					else
					{
						// получаем пакет и адрес его отправителя
						data = instance.udpRecieveSocket.EndReceive(result, ref ep);

						// обрабатываем только пакеты от нашего устройства
						if ( (data != null) &&  ( ep.Address.Equals(instance.IP) ) )
						{
							// пакет пришел - устройство на связи
							if (instance.currentMode != ConnectionState.CloseSession)
								instance.currentMode = ConnectionState.Online;

							instance.ReadReceivedData(data, ep);
						}
					}
				}
				catch (Exception e)
				{
					if (instance.pLogger != null)
						instance.pLogger.AddString("Ошибка чтения данных от клиента: " + e.Message + ".");

					// закрываем сессию работы с девайсом
					instance.Shutdown();
					// The return skips the closing log line below, so "Сессия закрыта" is written
					// only when Disconnect requested the close.
					return;
				};
			}

			if (instance.pLogger != null)
				instance.pLogger.AddString("Сессия закрыта...");

			// Закрываем девайс
			instance.Shutdown();
		}

		/// <summary> ОСНОВНОЙ МЕТОД ОБРАБОТКИ ДАННЫХ</summary>
		/// <remarks>Вызывается из фонового потока</remarks>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		void ReadReceivedData(byte[] dat, IPEndPoint iep)
		{
			try
			{
				THCData thc = ParseThcData(dat);

				if (thc != null)
				{
					// выводим информацию о пакете в лог
					if (pLogger != null)
						pLogger.AddTHCData(thc);

					// Handlers run on the receive thread, so subscribers must marshal to their own
					// thread before touching UI.
					ReceiveDataDelegate handler = OnRecieveData;
					if (handler != null)
						handler(thc);
				}
				else
				{
					THCCalibrationData cal = ParseCalibrationData(dat);

					if (cal != null)
					{
						// выводим информацию о пакете в лог
						if (pLogger != null)
							pLogger.AddTHCCalibration(cal);

						ReceiveCalibrationDelegate handler = OnRecieveCalibration;
						if (handler != null)
							handler(cal);
					}
					else
					{
						// The ident parse comes last, so a 24-byte packet that passes the status
						// or calibration checks is never taken as an ident reply.
						ZennoRix.Devices.IPDevDescr ipdd = ParseDevice(dat, dat.Length, iep);

						if (ipdd != null)
						{
							ReceiveIdentDelegate handler = OnRecieveIdent;
							if (handler != null)
								handler(ipdd);
						}
						else
						{
							// неизвестный пакет - закрываем сессию
							Shutdown();
						}
					}
				}
			}
			catch (Exception)
			{
				// A parse failure or an exception thrown by a subscriber's handler also closes the
				// session. Handlers run on the background receive thread.
				Shutdown();
			}
		}

		#region ---> Global: Discover and search devices <---

		/// <summary> ПОЛУЧЕНИЕ МАССИВА ДЕВАЙСОВ НА ПОРТУ </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public ZennoRix.Devices.IPDevDescr[] DiscoverDevices()
		{
			// базовый список девайсов, найденных общим поиском
			List<ZennoRix.Devices.DevDescr> lst = ZennoRix.Devices.DiscoveryUDP.Search(ZennoRix.Devices.DevFamily.THC);

			// список локальных IP-адресов для широковещательной рассылки запросов

			List<System.Net.IPAddress> iplst = new List<System.Net.IPAddress>();

			foreach (System.Net.NetworkInformation.NetworkInterface ni in
				System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
			{
				if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Ethernet)
				{
					if (ni.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
					{
						continue;
					}
				}

				foreach (System.Net.NetworkInformation.UnicastIPAddressInformation uipinf in ni.GetIPProperties().UnicastAddresses)
				{
					if (uipinf.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)	continue;

					iplst.Add(uipinf.Address);
				}
			}

			// ПО КАЖДОМУ IP-АДРЕСУ ОТПРАВЛЯЕМ ШИРОКОВЕЩАТЕЛЬНЫЙ ЗАПРОС

			byte[] discover_search = new byte[3000];

			// рабочие массивы сокетов для обработки ответов от DSP-платы
			System.Net.Sockets.Socket[]	s = new System.Net.Sockets.Socket[iplst.Count];

			// формирование идентификационного пакета
			byte[] packet = ToChecksummedPacket(CreateDiscoveryPacket());
			try
			{
				// проходим по каждому сокету для бродкаста
				int ci=0;

				foreach (System.Net.IPAddress ip in iplst)
				{
					// создание сокета
					s[ci] = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork,
						System.Net.Sockets.SocketType.Dgram,
						System.Net.Sockets.ProtocolType.Udp);

					// привязка сокета к адресу
					try
					{
						// If an address cannot be bound, its socket is closed, its slot cleared and
						// ci is not advanced, so the next address reuses that slot and the read loop
						// below skips an empty one.
						s[ci].Bind(new System.Net.IPEndPoint(ip, 0));
					}
					catch (Exception){ s[ci].Close(); s[ci] = null; continue; }

					// разрешаем широковещательную рассылку
					s[ci].EnableBroadcast = true;

					// неблокирующий режим для приема ответов
					s[ci].Blocking = false;

					s[ci].SendTo(packet, new System.Net.IPEndPoint(System.Net.IPAddress.Broadcast, THCConstants.cADCPort));

					// переходим на следующий сокет
					ci++;
				}
			}
			catch (Exception ex)
			{
				throw new System.Exception("Discover Device Error. Exception Message:" + ex.Message);
			}

			// ждем ответного пакета
			System.Threading.Thread.Sleep(200);

			// перебираем сокеты и собираем все пакеты
			ArrayList list = new ArrayList();
			foreach (System.Net.Sockets.Socket ss in s)
			{
				// protection: if not inited
				if (ss == null) continue;

				// идем по всем пакетам с этого сокета
				try
				{ 
					System.Net.EndPoint ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, THCConstants.cADCPort);

					// цикл по пришедшим пакетам
					while (true) 
					{
						// On a non-blocking socket, ReceiveFrom throws a SocketException (would
						// block) once the queue is empty. That ends the loop and is caught below.
						int rcv_len=ss.ReceiveFrom(discover_search, ref ep);
	
						// A zero-length datagram also ends reading from this socket.
						if (rcv_len == 0)	break;

						// разбор пришедшего пакета
						ZennoRix.Devices.IPDevDescr ipdd = ParseDevice(discover_search, rcv_len, ep);

						// Если это нормально сформированный пакет то вывод в список
						if ( (ipdd != null) && (list.BinarySearch(ipdd)<0) )
						{
							list.Add(ipdd);
						}

						// меняем порт на новый - для прослушки
						ep = new System.Net.IPEndPoint(System.Net.IPAddress.Any, 5001);
					};
				}
				catch(System.Net.Sockets.SocketException)
				{
				}
				catch (Exception ex)
				{
					throw new System.Exception("Discover Device Error. Exception Message:" + ex.Message);
				}
				finally
				{
					ss.Close();
				};
			}

			// добавляем найденные девайсы в общий список без повторов
			foreach (object item in list)
			{
				ZennoRix.Devices.IPDevDescr dev = item as ZennoRix.Devices.IPDevDescr;

				// Contains uses the descriptor's Equals, so a device found both by
				// DiscoveryUDP.Search and by broadcast is listed once.
				if (!lst.Contains(dev))
					lst.Add(dev);
			}

			// формирование выходного списка
			ZennoRix.Devices.IPDevDescr[] ipd = new ZennoRix.Devices.IPDevDescr[lst.Count];
			lst.CopyTo(ipd);

			return ipd;
		}


		/// <summary> АЛГОРИТМ ПОЛУЧЕНИЯ ИНФОРМАЦИИ О ЛЮБОМ КЛИЕНТЕ СИСТЕМЫ</summary>
		/// <param name="dat">Принятый пакет с данными от DSP-платы</param>
		/// <param name="datlen">Длина принятых данных</param>
		/// <param name="ip">Адрес и порт отправителя пакета</param>
		/// <returns>Заполненная структура IPDevDescr или null для неудачи</returns>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private ZennoRix.Devices.IPDevDescr ParseDevice(byte[] dat, int datlen, System.Net.EndPoint ip)
		{
			if (dat.Length < datlen)
			{
				return null;
			}

			// идентификационный пакет имеет фиксированную длину
			if (datlen != THCConstants.cIdentPackSize)
			{
				return null;
			}

			// идентификация начала пакета
			if (Convertor.ToUInt32(dat,0) != THCConstants.cTHCSignature)
			{
				return null;
			}

			ZennoRix.Tools.FlashVer fv = new ZennoRix.Tools.FlashVer(Convertor.ToUInt32(dat,4));

			uint flags = Convertor.ToUInt32(dat,8);

			// получение IP-адреса из пакета, переданного девайсом
			uint ip_addr = Convertor.ToUInt32(dat,12);

			// A board that reports IP 0 is given the sender's address instead, and the last
			// constructor argument is set to true for it.
			bool has_addr = ip_addr != 0;

			// если IP-адрес не указан - получим фактический адрес отправителя
			if (!has_addr)
				ip_addr = Convertor.StringToUIntIp(((System.Net.IPEndPoint)ip).Address.ToString());

			string description = "Control Station " + fv.VerStr + " IP(" + flags.ToString("X8") + ")";

			// The uint is widened to long for the IPAddress constructor; this keeps the same byte
			// order as Convertor returned.
			return new ZennoRix.Devices.IPDevDescr(description, new System.Net.IPAddress(ip_addr), null, null, null, !has_addr);

		}
		#endregion

		#region ---> Global: Device search <---

		/// <summary> ПОИСК ДЕВАЙСА ПО ДЕСКРИПТОРУ </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public ZennoRix.Devices.IPDevDescr SearchDevice(ZennoRix.Devices.DevDescr a_device, THCLogger a_logger)
		{
			// получим все возможные девайсы
			ZennoRix.Devices.IPDevDescr[]	all_devices=DiscoverDevices();

			// The loop walks every discovered device in order and returns the first one that
			// equals the descriptor and is not in bootloader mode. It returns null when the list
			// runs out.
			for (int di = 0; ; di++)
			{
				if (di >= all_devices.Length)	return null;

				// обработка текущего девайса
				IPDevDescr dev = all_devices[di];

				if (a_logger!=null)	a_logger.AddString("Device has been found. S/N:"+dev.ToString());

				// проверка, что это нужный нам девайс не в режиме бутлоадера
				if (dev.Equals(a_device) && !dev.BLMode)
				{
					return dev;
				}
			}
		}
		/// <summary> ПОИСК ДЕВАЙСА ПО ДЕСКРИПТОРУ </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public ZennoRix.Devices.IPDevDescr SearchDevice(ZennoRix.Devices.DevDescr a_device)
		{
			return SearchDevice(a_device, null);
		}

		#endregion

		#region ---> Global: Connect/Disconnect: Запуск и остановка клиента <---

		/// <summary>ОТКРЫТИЕ ДЕВАЙСА</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Connect(ZennoRix.Devices.DevDescr device)
		{
			if (pLogger != null) pLogger.AddString("Поиск устройства " + device.ToString() + " в сети...");

			// найдем его в сети
			ZennoRix.Devices.IPDevDescr ipd = SearchDevice(device);

			if (ipd != null)
			{
				Connect(ipd.Address);
			}
		}

		#endregion

		#region ---> Global: Connect/Disconnect: Запуск и остановка клиента <---

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Log(string a_message)
		{
			if (pLogger != null) pLogger.AddString(a_message);
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Logging(bool a_enabled, string a_log_name, string a_first_string)
		{
			// Turning logging off only drops the reference. A logger thread still starting can set
			// pLogger again after this.
			if (!a_enabled) { pLogger = null; return; }

			pThread = new Thread(delegate()
			{
				pLogger = new THCLogger(a_log_name, a_first_string);
			});

			pThread.Start();			

		}

		/// <summary> ЗАПУСТИТЬ ПОТОК ОТКРЫТИЯ ДЕВАИСА</summary>
		/// <param name="destIP">Указатель на целевой IP-адрес DSP-платы</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Connect(System.Net.IPAddress destIP)
		{
			// подключаемся только из закрытого состояния
			if (currentMode != ConnectionState.Closed) {
				return;
			}

			if (pLogger != null)
				pLogger.AddString("Подключение к устройству " + destIP.ToString());

			udpRecieveSocket.Close();
			// создание сокета
			udpRecieveSocket = new UdpClient();

			IP = destIP;

			// запускаем приёмную, обрабатывающую часть программы
			try
			{
				// The state is set to Connect before the reader starts, so the reader's loop does
				// not exit at once on a stale CloseSession.
				currentMode = ConnectionState.Connect;

				ReaderDelegate task = new ReaderDelegate(UDPReaderProc);

				// Connecting the UdpClient fixes the default remote endpoint at port 32453, so
				// Send can later be called without an address. On Windows a connected UDP socket
				// also drops datagrams from other sources.
				udpRecieveSocket.Connect(IP, THCConstants.cADCPort);

				// запускаем фоновый поток приема данных
				recieveResult = task.BeginInvoke(this, null, null);

				// отправка запроса устройству и подписка на данные
				SendDiscoveryToDevice();

				SendSubscribePacket(true);
			}
			catch (Exception e)
			{
				if (pLogger != null)
					pLogger.AddString("Соединение с устройством не открыто: " + e.Message + ".");

				Shutdown();
			}
		}


		/// <summary> ОСТАНОВИТЬ ПОТОК ОТКРЫТИЯ ДЕВАИСА</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void Disconnect()
		{
			// Disconnect does nothing when the state is already Closed, so calling it twice is
			// harmless.
			if (currentMode == ConnectionState.Closed) return;

			try
			{
				// отправка завершающего пакета
				if ((currentMode == ConnectionState.Online) || (currentMode == ConnectionState.Connect))
					SendSubscribePacket(false);

				// ставим флаг, что мы на закрытии..
				currentMode = ConnectionState.CloseSession;

				// ждем, что поток закроется сам
				recieveResult.AsyncWaitHandle.WaitOne();
			}
			catch
			{
			}
		}

		/// <summary> ЭКСТРЕННАЯ ОСТАНОВКА и ВЫХОД </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void Shutdown()
		{
			currentMode = ConnectionState.Closed;

			if (pLogger != null)
				pLogger.AddString("Клиент закрыт...");

			// сбрасываем сокет
			udpRecieveSocket.Close();
		}
		#endregion

		#region ---> Device: Команды управления выходами Device'а <---

		/// <summary> Отправка идентификационного запроса на подключенное устройство</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SendDiscoveryToDevice()
		{
			Log("Отправка запроса на подписку закончена...");

			byte[] sendpck = CreateDiscoveryPacket();

			// The checksum helper changes sendpck in place, so its length stays the same as the
			// returned buffer's.
			udpRecieveSocket.Send(ToChecksummedPacket(sendpck), sendpck.Length);
		}


		/// <summary> Отправка данных о напряжении на DSP-плату</summary>
		/// <param name="SetVoltage"> Заданное напряжение</param>
		/// <param name="MaxVoltage"> Максимально возможное напряжение</param>
		/// <param name="Hysteresis"> Гистерезис для SetVoltage</param>
		/// <param name="TableNumber"> Номер калибровочной таблицы (0-3) </param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendVoltagePacket(double SetVoltage, double MaxVoltage, double Hysteresis, uint TableNumber)
		{
			if (pLogger != null)
				pLogger.AddTHCVoltage(SetVoltage, MaxVoltage, Hysteresis);

			SendCommand(BuildVoltagePacket(SetVoltage, MaxVoltage, Hysteresis, TableNumber));
		}

		/// <summary> Отправка команды управления факелом на DSP-плату</summary>
		/// <param name="TorchOn"> включен ли факел </param>
		/// <param name="arc_ok_used"> используется ли сигнал ARC OK </param>
		/// <param name="reg_delay_ms"> задержка включения регулирования, мс </param>
		/// <param name="arc_fail_ms"> время ожидания сигнала ARC OK, мс </param>
		/// <param name="pierce_delay_ms"> задержка пробивки, мс </param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendControlPacket(bool TorchOn, bool arc_ok_used, int reg_delay_ms, int arc_fail_ms, int pierce_delay_ms)
		{
			if (pLogger != null)
				pLogger.AddTHCTorch(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms);

			SendCommand(BuildControlPacket(TorchOn, arc_ok_used, reg_delay_ms, arc_fail_ms, pierce_delay_ms));
		}

		#endregion

		#region ---> Device: Команды работы с "сетевой" частью DSP-платы <---

		// ОПЕРАЦИИ С СЕТЕВЫМ АДАПТЕРОМ DSP-ПЛАТЫ
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendChangeIPPacket(uint Serial, uint addr, uint mask, uint gw)
		{
			Log("SendChangeIPPacket Started");

			SendBroadcast(BuildChangeIpPacket(Serial, addr, mask, gw));
		}

		// бродкаст пакета смены адреса с нулевыми параметрами
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendChangeIPPacket(uint Serial)
		{
			Log("SendChangeIPPacket Started");

			SendBroadcast(BuildChangeIpPacket(Serial, 0, 0, 0));
		}

		/// <summary> Отправка пакета сброса в дефолтные настройки сети  </summary>
		/// <param name="Serial"> Серийный номер DSP-платы </param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendIPDefault(uint Serial)
		{
			Log("SendChangeIPPacket Started");

			// передаем в сеть пакет запроса сброса IP-адреса к дефолтным
			SendBroadcast(BuildChangeIpPacket(Serial, 0x0C0AA8C0, 0x00FFFFFF, 0));
		}

		// Функция сброса IP на всех DSP-платах
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public void SendIPDefaultBCast()
		{
			// A serial of 0xFFFFFFFF is used for the all-boards reset.
			SendBroadcast(BuildChangeIpPacket(0xFFFFFFFF, 0x0C0AA8C0, 0x00FFFFFF, 0));
		}

		// Функция сброса IP на DSP-плате - пакет старого формата без серийного номера
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public void SendIPDefaultBCastOldStyle()
		{
			SendBroadcast(BuildIpDefaultPacket(0x0C0AA8C0, 0x00FFFFFF, 0));
		}


		// Управление подпиской на посылку данных
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendSubscribePacket(bool subcsribe)
		{
			Log("SendSubscribePacket()");

			SendSubscribePacket(0, 0, subcsribe);
		}

		// подписка с указанием адреса и порта получателя
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendSubscribePacket(uint addr1, ushort port1, bool subcsribe)
		{
			Log("SendSubscribePacket()");

			SendCommand(BuildSubscribePacket(addr1, port1, subcsribe));
		}
		#endregion
		#region ---> Device: Команды работы с калибровками DSP-платы <---

		//
		// Флэш-сброс калибровок
		//

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendCalibrationFlushPacket(uint TableNumber)
		{
			Log("SendCalibrationFlushPacket() Started");

			SendCommand(BuildCalibrationFlushPacket(TableNumber));
		}

		/// <summary> Отправка данных о калибровках на DSP-плату</summary>
		/// <param name="CurrVoltage">Значение калибровки</param>
		/// <param name="TableNumber">Номер калибровочной таблицы</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendCalibrationPacket(double CurrVoltage, uint TableNumber)
		{
			Log("SendCalibrationPacket()");

			SendPacket(BuildCalibrationPacket(CurrVoltage, TableNumber));
		}

		#endregion

		#region ---> Device: Команды перевода в бут <---

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public void SendBootloaderPacket(ZennoRix.Devices.IPDevDescr a_device)
		{
			SendBroadcast(BuildBootloaderPacket(a_device));
		}


		#endregion


		/// <summary> Команда считывания калибровок с девайса </summary>
		/// <param name="TableNumber">Ячейка калибровочной памяти</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public void SendCalibrationGetPacket(uint TableNumber)
		{
			Log("SendCalibrationGetPacket()");
			// отправляем пакет в контроллер
			SendPacket(BuildCalibrationGetPacket(TableNumber));
		}

		#region ---> Построение заголовка пакетов <---

		/// <summary>ПОСТРОЕНИЕ БЛОКА ДАННЫХ ДЛЯ ПАКЕТА КОМАНДЫ</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildCommandPacket(Commands command)
		{
			int paclen = 0;
			byte[] d = null;

			switch (command)
			{
				case Commands.CMD_DISCOVER:

					// paclen is the full packet length in bytes and is also written into byte 5.
					// The payload of every command starts at offset 8.
					paclen = THCConstants.cDiscoverPackSize;
					break;

				case Commands.CMD_CHANGE_IP:

					paclen = THCConstants.cChangeIPPackSize;
					break;

				case Commands.CMD_CONTROL:

					paclen = THCConstants.cControlPackSize;
					break;

				case Commands.CMD_BOOTLOADER:

					paclen = THCConstants.cBootloaderPackSize;
					break;

				case Commands.CMD_CALIBRATION_TAB_SET:

					throw new Exception("Не определён");

				case Commands.CMD_CALIBRATION:

					paclen = THCConstants.cCalibrationPackSize;
					break;

				case Commands.CMD_SET_VOLTAGE:

					paclen = THCConstants.cVoltagePackSize;
					break;

				case Commands.CMD_CALIBRATION_GET:

					paclen = THCConstants.cCalibrationGetPackSize;
					break;

				// Subscribe and unsubscribe share a length and layout and differ only in the
				// command code in byte 4.
				case Commands.CMD_SUBSCRIBE  :
				case Commands.CMD_UNSUBSCRIBE  :
					paclen = THCConstants.cSubscribePackSize;
					break;

				default:
					throw new Exception("Не определён");
			}

			// получение буфера
			d = new byte[paclen];

			// заполняем буфер сигнатурой, командным кодом и длиной пакета
			Convertor.UInt32ToArray(THCConstants.cTHCSignature, d, 0);
			// Header layout: bytes 0–3 signature, byte 4 command, byte 5 length, byte 6 checksum,
			// byte 7 flags or table number.
			d[4] = (byte)command;
			d[5] = (byte)paclen;

			return d;
		}

		#endregion

		#region ---> Низкоуровневый доступ ДЛЯ ВСЕХ ПАКЕТОВ <---

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static public byte[] CreateDiscoveryPacket()
		{
			return BuildCommandPacket(Commands.CMD_DISCOVER);
		}

		#endregion

		#region ---> Конструкторы UDP-пакетов <---
		// Пакет управления факелом устройства
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildControlPacket(bool torch_on, bool arc_ok_used, int reg_delay_ms, int arc_fail_ms, int pierce_delay_ms)
		{
			byte[] _data = BuildCommandPacket(Commands.CMD_CONTROL);

			// The values are cut to 16 bits. A delay above 65535 ms, or a negative one, wraps
			// silently. Pierce delay sits at offset 12, after arc fail at offset 10.
			Convertor.UInt16ToArray((ushort)reg_delay_ms, _data, 8);
			Convertor.UInt16ToArray((ushort)pierce_delay_ms, _data, 12);
			Convertor.UInt16ToArray((ushort)arc_fail_ms, _data, 10);

			_data[7] = 0;

			if (torch_on)
			{
				// бит №0 - факел включен
				_data[7] |= 1;
			}

			if (arc_ok_used)
			{
				// бит №1 - используется сигнал ARC OK
				_data[7] |= 2;
			}

			return _data;
		}

		// ПАКЕТ СМЕНЫ АДРЕСА НА УСТРОЙСТВЕ
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildChangeIpPacket(uint serial, uint addr, uint mask, uint gw)
		{
			byte[] ChangeIpPacketByteArray = BuildCommandPacket(Commands.CMD_CHANGE_IP);
			Convertor.UInt32ToArray(serial, ChangeIpPacketByteArray, 8);
			Convertor.UInt32ToArray(addr, ChangeIpPacketByteArray, 12);
			Convertor.UInt32ToArray(mask, ChangeIpPacketByteArray, 16);
			Convertor.UInt32ToArray(gw, ChangeIpPacketByteArray, 20);
			return ChangeIpPacketByteArray;
		}

		// ПАКЕТ СМЕНЫ АДРЕСА СТАРОГО ФОРМАТА (без серийного номера)
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildIpDefaultPacket(uint addr, uint mask, uint gw)
		{
			byte[] IpDefaultPacketByteArray = BuildCommandPacket(Commands.CMD_CHANGE_IP);

			// This older layout has no serial number, so the address fields start at offset 8 and
			// the last 4 bytes of the 24-byte packet stay zero.
			Convertor.UInt32ToArray(addr, IpDefaultPacketByteArray, 8);
			Convertor.UInt32ToArray(mask, IpDefaultPacketByteArray, 12);
			Convertor.UInt32ToArray(gw, IpDefaultPacketByteArray, 16);

			return IpDefaultPacketByteArray;
		}

		///<summary>ПАКЕТ ЗАПУСКА ДЕВАЙСА В БУТЛОАДЕР</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildBootloaderPacket(ZennoRix.Devices.DevDescr device)
		{
			byte[] BootloaderPacketByteArray = BuildCommandPacket(Commands.CMD_BOOTLOADER);
			Convertor.UInt32ToArray(device.Serial, BootloaderPacketByteArray, 8);

			return BootloaderPacketByteArray;
		}
		#endregion

		#region ---> Конструкторы пакетов подписки, калибровки и напряжения <---

		/// <summary>ПОДГОТОВИТЬ ПАКЕТ ПОДПИСКИ НА ДАННЫЕ</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildSubscribePacket(uint addr, ushort port, bool subscribe)
		{
			byte[] res = null;

			// строим пакет либо на вкл либо выкл
			if (subscribe)
				res = BuildCommandPacket(Commands.CMD_SUBSCRIBE);
			else
				res = BuildCommandPacket(Commands.CMD_UNSUBSCRIBE);

			// заполняем в нём IP и порт

			Convertor.UInt32ToArray(addr, res, 8);
			// The port is written as a 32-bit value at offset 12, which fills the 16-byte packet.
			Convertor.UInt32ToArray(port, res, 12);

			return res;
		}

		/// <summary>ПОДГОТОВИТЬ ПАКЕТ ЗАПИСИ КАЛИБРОВКИ ВО ФЛЭШ</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildCalibrationFlushPacket(uint table_number)
		{
			byte[] CalibrationFlashTablePacketByteArray = BuildCommandPacket(Commands.CMD_CALIBRATION);
			// Byte 7 packs the table number into bits 1–2 and sets bit 0 to request the flash
			// write. Example: table 2 gives (2<<1)+1 = 5. The same command without bit 0 carries a
			// calibration value.
			CalibrationFlashTablePacketByteArray[7] = (byte)(((table_number & 3) << 1) + 1);
			return CalibrationFlashTablePacketByteArray;
		}

		/// <summary>ПОДГОТОВИТЬ ПАКЕТ КАЛИБРОВКИ</summary>
		/// <param name="voltage">значение в вольтах калибруемого напряжения</param>
		/// <param name="table_number">номер калибровочной таблицы (0-3)</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildCalibrationPacket(double voltage, uint table_number)
		{
			byte[] CalibrationPacketByteArray =
					BuildCommandPacket(Commands.CMD_CALIBRATION);
			Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(voltage), CalibrationPacketByteArray, 8);
			// Bit 0 is left clear here, which marks a calibration value and not a flash request.
			// Table 3 gives 6.
			CalibrationPacketByteArray[7] = (byte)((table_number & 3) << 1);
			return CalibrationPacketByteArray;
		}

		///<summary>ПОДГОТОВИТЬ ПАКЕТ НАПРЯЖЕНИЯ</summary>
		///<param name="set_voltage">заданное напряжение в вольтах</param>
		///<param name="max_voltage">максимальное напряжение</param>
		///<param name="hysteresis">гистерезис регулятора напряжения</param>
		///<param name="table_number">номер калибровочной таблицы (0-3)</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildVoltagePacket(double set_voltage, double max_voltage, double hysteresis, uint table_number)
		{
			byte[] VoltagePacketByteArray = BuildCommandPacket(Commands.CMD_SET_VOLTAGE);
			Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(set_voltage), VoltagePacketByteArray, 8);
			Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(max_voltage), VoltagePacketByteArray, 12);
			Convertor.UInt32ToArray(THCData.ConvertDoubleToInternal(hysteresis), VoltagePacketByteArray, 16);
			// Only tables 0–3 can be addressed; higher numbers wrap. For example, 5 becomes table
			// 1.
			VoltagePacketByteArray[7] = (byte)(table_number & 3);
			return VoltagePacketByteArray;
		}

		/// <summary>Конструктор ПАКЕТА ЗАПРОСА КАЛИБРОВОК</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] BuildCalibrationGetPacket(uint table_number)
		{
			byte[] CalibrationGetPacketByteArray =

				BuildCommandPacket(Commands.CMD_CALIBRATION_GET);
			CalibrationGetPacketByteArray[7] = (byte)(table_number & 3);
			return CalibrationGetPacketByteArray;
		}
		#endregion

		#region ---> Контрольная сумма пакетов <---

		/// <summary> Собирает общую сумму байтов пакета (для проверки целостности)</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static byte ComputeChecksum(byte[] data)
		{
			byte sum = 0;
			for (int t = 0; t < data.Length; t++)
			{
				sum = (byte)(sum + data[t]);
			}
			return sum;
		}

		/// <summary> Запись контрольной суммы в пакет (байт 6)</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static private byte[] ToChecksummedPacket(byte[] packet)
		{
			// Byte 6 is cleared before summing so that any old checksum left in the buffer does
			// not count towards the new one.
			packet[6] = 0;
			// The byte sum of the whole packet must come to zero mod 256, so byte 6 is zeroed
			// first and then set to the two's complement of the rest. Example: if the other bytes
			// sum to 0x3A, byte 6 becomes 0xC6 and the total wraps to 0x00. Callers pass the
			// buffer itself and it is changed in place.
			packet[6] = (byte)((0x100 - ComputeChecksum(packet)));

			return packet;
		}

		#endregion

		#region ---> Низкоуровневая отправка данных в DSP-платы через UDP <---

		/// <summary> ШИРОКОВЕЩАТЕЛЬНАЯ ОТПРАВКА ПАКЕТА </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		static void SendBroadcast(byte[] packet)
		{
			// A new CommUDP is created for every broadcast, so these static senders work without a
			// connected instance.
			new ZennoRix.Communication.CommUDP().send_bcast(ToChecksummedPacket(packet), THCConstants.cADCPort);
		}

		/// <summary>
		/// ОТПРАВКА ПАКЕТА ДАННЫХ ПОДКЛЮЧЕННОМУ УСТРОЙСТВУ
		/// </summary>
		/// <param name="packet">пакет, который следует отправить в DSP</param>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SendPacket(byte[] packet)
		{
			try
			{
				// Send errors are swallowed, so a send made after Shutdown has closed the socket
				// fails silently.
				udpRecieveSocket.Send(ToChecksummedPacket(packet), packet.Length);
			}
			catch
			{
			}
		}

		///<summary>ОТПРАВИТЬ КОМАНДУ НА DSP-ПЛАТУ</summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private void SendCommand(byte[] packet)
		{
			// отправка с повтором для надежности доставки
			SendPacket(packet);
			// UDP has no delivery guarantee, so each command is sent three times. The device sees
			// duplicates and must tolerate them.
			SendPacket(packet);
			SendPacket(packet);
		}
		#endregion

		#region ---> Конструкторы данных, принятых от устройства <---

		/// <summary> РАЗБОР ПАКЕТА СОСТОЯНИЯ УСТРОЙСТВА </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		THCData ParseThcData(byte[] data)
		{
			// Status packets are at least 20 bytes long; shorter ones fall through to the
			// calibration and ident parsers.
			if (data.Length < THCConstants.cMeasurementPackSize)	return null;

			if (Convertor.ToUInt32(data, 0) != THCConstants.cTHCSignature)	return null;

			// The calibration data marker at offset 4 marks a calibration packet, so the status
			// parser turns it down and ParseCalibrationData accepts it.
			if (Convertor.ToUInt32(data, 4) == THCConstants.cCalibrationDataMarker)	return null;

			// A valid packet sums to zero over all its bytes, checksum byte included, which
			// matches how ToChecksummedPacket fills byte 6.
			if (ComputeChecksum(data) != 0)	return null;

			return new THCData(data);
		}

		/// <summary> РАЗБОР ПАКЕТА КАЛИБРОВКИ </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		THCCalibrationData ParseCalibrationData(byte[] data)
		{
			// There is no length check here. A buffer shorter than 8 bytes makes the read throw,
			// and ReadReceivedData catches that by closing the session.
			if (Convertor.ToUInt32(data, 0) != THCConstants.cTHCSignature)	return null;

			// This is the reverse of the status test. Only packets with the marker at offset 4 count
			// as calibration data, so a packet can never match both parsers.
			if (Convertor.ToUInt32(data, 4) != THCConstants.cCalibrationDataMarker)	return null;

			if (ComputeChecksum(data) != 0)	return null;

			return new THCCalibrationData(data);
		}

		#endregion
	}
}
