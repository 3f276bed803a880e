/*
 * A TCP server for a shared drawing room with chat, voting and a turn-based picture-guessing game.
 * Clicking the start button launches a background thread that listens on the typed port. Each
 * accepted socket becomes a Supporter with its own receive thread and joins the single static
 * Room, which broadcasts lines to every client. Each line starts with a two-character code that
 * Receive dispatches on. Shared state lives in static Form1 fields and is guarded by the client
 * list's SyncRoot, PosList's SyncRoot and a named mutex for voting.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace 넷페인트서버
{
	public partial class Form1 : System.Windows.Forms.Form
	{
		/// <summary>
		/// Set in the constructor so that Room and Supporter threads can log through
		/// AppendRichText.
		/// </summary>
		public static Form1 f1;
		System.Net.Sockets.TcpListener listener;
		bool Start_Service = false;
		System.Threading.Thread th;
		/// <summary>
		/// The one room that every client thread reaches through this static field.
		/// </summary>
		public static Room room = new Room();

		/// <summary>
		/// Set to "01", "02" or "03" when a vote is proposed, and read when the vote closes to
		/// choose its action.
		/// </summary>
		public static string VoteType ="";

		public static bool isVote = false;
		public static bool isGame1 = false;
		
		/// <summary>
		/// Set by a "70" line and compared with chat text. It is nulled after a correct guess.
		/// </summary>
		public static string Game1_Result;

		/// <summary>
		/// A snapshot of Room.Persons taken when the vote opens; the vote closes once agree plus
		/// disagree reaches it.
		/// </summary>
		public static int VotePersons = 0;

		public static int agree = 0;
		public static int disagree = 0;

		public Form1()
		{
			//
			// Windows 폼 디자이너 지원에 필요합니다.
			//
			InitializeComponent();
			f1 = this;
		}

		/// <summary>
		/// Returns true for an empty string, so the caller checks the length first. A five-digit
		/// value such as "70000" passes this check, but TcpListener rejects it, which ends in the
		/// catch in AcceptClient.
		/// </summary>
		private bool IsNumeric(string value)
		{
			foreach (char s in value)
				if(!char.IsNumber(s))
					return false;
			
			return true;
		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			if (textBox1.Text.Length == 0)
				MessageBox.Show("포트를 입력해주세요!");
			else 
			{
				if (IsNumeric(textBox1.Text))
				{
					// Each click starts a new accept thread, but the start delegate disables this
					// button once the listener is running.
					th = new Thread(new ThreadStart(AcceptClient));
					th.IsBackground = true;
					th.Start();
				}
				else 
					MessageBox.Show("포트는 숫자만 가능합니다!");
			}
		}

		public void AppendRichText(string txt)
		{
			if (InvokeRequired) // 다른 스레드에서 부르면 UI 스레드에서 씁니다.
			{
				Invoke(new Action<string>(AppendRichText), txt);
				return;
			}
			// Moving the caret to the end and scrolling keeps the newest line visible.
			richTextBox1.Text += txt;
			richTextBox1.SelectionStart = richTextBox1.Text.Length;
			richTextBox1.ScrollToCaret();
		}
		
		private void AcceptClient()
		{
			
			try
			{
				// 소켓을 초기화합니다.
				MethodInvoker start = delegate // 컨트롤은 UI 스레드에서 다룹니다.
				{
					listener = new TcpListener(IPAddress.Any, Convert.ToInt32(textBox1.Text));

					listener.Start();
					AppendRichText("서버를 시작합니다.\r\n");
					textBox1.Enabled = false;
					button1.Enabled = false;
					button2.Enabled = true;
				};
				// Invoke blocks until the delegate finishes, so listener is set before
				// AcceptSocket uses it.
				if (InvokeRequired) Invoke(start); else start();
				
				while (!Start_Service)
				{
					// Client 에서 연결 요청 올때까지 대기...
					Socket s = listener.AcceptSocket();
					try
					{
						if (s.Connected)
						{
							// The constructor creates the streams and the thread but does not
							// start the thread. If it failed, receiveThread is null, Start throws,
							// and the catch below closes the socket.
							Supporter client = new Supporter(s);
							room.AddSupporter(client);
							client.receiveThread.Start(); // 방에 들어간 뒤에 읽기 시작합니다.
							AppendRichText("새로운 접속 "+ client+"\r\n");
						}
					}
					catch
					{
						s.Close(); // 이 접속만 닫고 다음 접속을 기다립니다.
					}
				}
			} 
			catch  
			{
				// Any failure here ends the accept thread, so no further clients are accepted.
				MessageBox.Show("에러!");
			}
		}

		private void button2_Click(object sender, System.EventArgs e)
		{
			lock (room.PosList.SyncRoot)
				room.PosList.Clear();
			room.SendAll("0300"); // 화면 지우기
			AppendRichText("화면을 지웟습니다.\r\n");
			room.SendAll("00서버관리자가 화면을 지웟습니다.");
		}
	}

	public class Room
	{
		// 지원자의 리스트입니다.
		private ArrayList list = new ArrayList();
		
		/// <summary>
		/// Changed only through Interlocked. It is incremented after the newcomer has received the
		/// drawing history.
		/// </summary>
		public int Persons;
		
		/// <summary>
		/// Raw drawing lines with codes 02, 04, 05 and 06, in arrival order. They are replayed to
		/// each new client and cleared whenever the screen is cleared.
		/// </summary>
		public ArrayList PosList = new ArrayList();		 

		/// <summary>
		/// The Supporter who draws in the guessing game. It is null until the first Game1NextTurn.
		/// </summary>
		public object NowTurn;

		public Room() { }

		public void AddSupporter(Supporter client)
		{
			lock ( list.SyncRoot )
			{
				// The client is added first, so the join notice and user list include the
				// newcomer.
				list.Add(client);
			}
			string str = "00[" + client.ToString().Substring(0,client.ToString().LastIndexOf(':')) + "] 님이 들어오셨습니다.";
			SendAll(str);
			SendAllUserList();

			if(Form1.isGame1)
			{
				client.Send("6000");
			}
			
			lock ( PosList.SyncRoot )
			{
				for(int i = 0; i < PosList.Count; i++)
				{
					client.Send(PosList[i].ToString());
				}
			}
			Interlocked.Increment(ref Persons);
		}

		public void RemoveSupporter(Supporter client)
		{
			// This runs before removal, so the leaver is still in the list and IndexOf finds its
			// position.
			if(Form1.isGame1 && client == NowTurn)
				Game1NextTurn(); // 그리던 사람이 나가면 다음 사람 차례로 넘깁니다.
			lock ( list.SyncRoot )
			{
				list.Remove(client);
			}
			Form1.f1.AppendRichText("접속종료 "+ client.ToString()+"\r\n");
			string str = "00[" + client.ToString().Substring(0,client.ToString().LastIndexOf(':')) + "] 님이 나가셨습니다.";
			SendAll(str);
			SendAllUserList();
			Interlocked.Decrement(ref Persons);
			// Any vote is cancelled because VotePersons counted the leaver.
			if(Form1.isVote)
			{
				SendAll("00투표취소!");
				Form1.isVote = false;
			}
		}

		public void SendAllUserList()
		{
			string id = "01";
			lock ( list.SyncRoot )
			{
				foreach (Supporter client in list)
				{
					id += client.ToString().Substring(0,client.ToString().LastIndexOf(':')) + ",";
				}
			}
			// Drops the trailing comma, e.g. "01a,b," becomes "01a,b".
			id = id.Substring(0, id.Length-1);
			SendAll(id);
		}

		public void SendAll(string msg)
		{
			// The list lock is held for the whole broadcast, so adds and removes wait. Send
			// swallows write errors, so one dead client does not stop the loop.
			lock ( list.SyncRoot )
			{
				foreach ( Supporter client in list )
				{
					client.Send(msg);
				}
			}
		}

		public void Game1NextTurn()
		{
			SendAll("6200");
			
			lock ( list.SyncRoot )
			{
			if(NowTurn == null)
			{
				Supporter supporter  = (Supporter)list[0];
				NowTurn = supporter;
				supporter.Send("61"); // 나의 차례
			}
			else
			{
				int index = list.IndexOf(NowTurn);
				// Wraps in list order. With 3 clients and NowTurn at index 2, 2+2=4 > 3 gives
				// index 0. At index 0, 2 ≤ 3 gives index 1.
				if(index+2  > list.Count)
				{
					Supporter supporterend  = (Supporter)list[0];
					NowTurn = supporterend;
					supporterend.Send("61"); // 나의 차례
				}
				else
				{
					Supporter supporternotend  = (Supporter)list[index+1];
					NowTurn = supporternotend;
					supporternotend.Send("61"); // 나의 차례
				}
			}
			}
			SendAll("00["+NowTurn.ToString().Substring(0,NowTurn.ToString().LastIndexOf(':')) + "] 님 차례입니다.");
		}
	}

	public class Supporter
	{
		private System.Net.Sockets.Socket m_socket = null;
		private System.Net.Sockets.NetworkStream m_stream = null;
		private System.IO.StreamReader m_reader = null;
		private System.IO.StreamWriter m_writer = null;
		public System.Threading.Thread receiveThread = null;
		private System.Net.EndPoint m_endPoint = null; // 접속할 때의 주소 (소켓이 끊긴 뒤에도 쓰입니다)
		
		private bool disconnected = false;
		public Supporter(System.Net.Sockets.Socket socket)
		{
			m_socket = socket;
			m_endPoint = socket.RemoteEndPoint;
		
			try
			{
				m_stream = new System.Net.Sockets.NetworkStream(m_socket);
				m_writer = new System.IO.StreamWriter(m_stream);
				m_reader = new System.IO.StreamReader(m_stream);
			
				receiveThread = new Thread(new ThreadStart(Receive));
			}
			catch  
			{
				MessageBox.Show("Supporter() 에러!");
			}
			
		}
		/// <summary>
		/// Reads one line per pass. A null line at end of stream, or one shorter than two
		/// characters, throws in Substring, and the catch then ends the loop.
		/// </summary>
		public void Receive()
		{
			
			while (!disconnected)
			{
				try
				{
					string str;
					string code;
					
					str = m_reader.ReadLine();
					code = str.Substring(0,2);

					
					if(code == "00") // 채팅내용일때
					{
						// A correct guess is announced, the board is cleared and the turn passes.
						// The guessed line itself is not broadcast again.
						if(Form1.isGame1 &&str.Substring(2) == Form1.Game1_Result)
						{
							Form1.room.SendAll("00["+ this.ToString().Substring(0,this.ToString().LastIndexOf(':')) +"] "+str.Substring(2));
							Form1.room.SendAll("00{{" + this.ToString().Substring(0,this.ToString().LastIndexOf(':')) + "}} 님 정답입니다! ");
							Form1.Game1_Result = null; // 다음 사람이 새 답을 정할 때까지 정답은 없습니다.
							lock (Form1.room.PosList.SyncRoot)
								Form1.room.PosList.Clear();
							Form1.room.SendAll("0300"); // 화면 지우기
							Form1.room.Game1NextTurn();
							continue;
						}
						else 
						{
							str = str.Substring(2);
							str = "00["+ this.ToString().Substring(0,this.ToString().LastIndexOf(':')) +"] " + str;
						}
					}
					// Recorded for replay, then broadcast by the step at the end of the loop.
					if(code == "02" || code == "04" || code == "05" || code == "06")
					{
						lock (Form1.room.PosList.SyncRoot)
						{
							Form1.room.PosList.Add(str);
						}
					}
					if(code == "70")
					{
						Form1.Game1_Result = str.Substring(2);
						// Only the answer's length is broadcast, e.g. "사과" gives "00답은 2글자 입니다.".
						str = "00답은 "+ Form1.Game1_Result.Length + "글자 입니다.";
					}
					if(code == "71")
					{
						str = "00답을 입력하지 않아서 다음사람에게 턴이 넘어갑니다.";
						Form1.room.Game1NextTurn();
					}

					if(code == "50") // 투표
					{
						// Every path after WaitOne releases the mutex on this same thread, because
						// a Mutex can only be released by its owner.
						mtx.WaitOne();
						if(Form1.isVote)
						{
							mtx.ReleaseMutex();
							continue;
						}
						if(str.Length < 4)
						{
							mtx.ReleaseMutex();
							continue;
						}
						string voteCode = str.Substring(2,2);
						if(voteCode == "01") // 그림맞추기 게임
						{
							str = "50[" + this.ToString().Substring(0,this.ToString().LastIndexOf(':')) + "] 님이 그림맞추기 게임을 제안했습니다.";
							Form1.f1.AppendRichText("[" + this.ToString()+"] 님이 그림맞추기 게임을 제안했습니다.\r\n");
							Form1.VoteType = "01";
						}
						if(voteCode == "02") // 화면 지우기
						{
							str = "50[" + this.ToString().Substring(0,this.ToString().LastIndexOf(':')) + "] 님이 화면지우기를 제안했습니다.";
							Form1.f1.AppendRichText("[" + this.ToString()+"] 님이 화면지우기를 제안했습니다.\r\n");
							Form1.VoteType = "02";
						}
						if(voteCode == "03") // 전체 그림 그리기
						{
							str = "50[" + this.ToString().Substring(0,this.ToString().LastIndexOf(':')) + "] 님이 다 함께 그리기를 제안했습니다.";
							Form1.f1.AppendRichText("[" + this.ToString()+"] 님이 다 함께 그리기를 제안했습니다.\r\n");
							Form1.VoteType = "03";
						}



						Form1.isVote = true;
						// The snapshot includes the proposer.
						Form1.VotePersons = Form1.room.Persons;
						Form1.agree = 0;
						Form1.disagree = 0;
						mtx.ReleaseMutex();
					}
					if(code == "51") // 투표동의/미동의
					{
						mtx.WaitOne();
						if(!Form1.isVote) // 투표중이 아니면
						{
							mtx.ReleaseMutex();
							continue;
						}
						if(str.Length < 4)
						{
							mtx.ReleaseMutex();
							continue;
						}
						string voteCode = str.Substring(2,2);
						if(voteCode == "00") //  찬성
						{
							Form1.agree++;
						}
						else if(voteCode == "01") // 반대
						{
							Form1.disagree++;
						}
						// A majority is strict. With 3 voters, 2 to 1 passes, and with 2 voters, 1
						// to 1 fails.
						if(Form1.agree + Form1.disagree >=  Form1.VotePersons)
						{
							if(Form1.agree > Form1.disagree)
							{
								Form1.room.SendAll("00찬성 "+ Form1.agree +"표, 반대 "+Form1.disagree+"표로 과반수를 넘었습니다."); // 투표가 통과됨

								if(Form1.VoteType == "01") // 그림맞추기 게임
								{
									lock (Form1.room.PosList.SyncRoot)
										Form1.room.PosList.Clear();
									Form1.room.SendAll("0300"); // 화면 지우기
									Form1.f1.AppendRichText("그림맞추기 게임 시작.\r\n");
									Form1.room.SendAll("00그림맞추기 게임 시작.");
									Form1.room.SendAll("6000"); // 제시어 입력
									Form1.isGame1 = true;
									Form1.room.Game1NextTurn();
								}
								else if(Form1.VoteType == "02") // 화면지우기
								{
									lock (Form1.room.PosList.SyncRoot)
										Form1.room.PosList.Clear();
									Form1.room.SendAll("0300"); // 화면 지우기
									Form1.f1.AppendRichText("화면을 지웟습니다.\r\n");
									Form1.room.SendAll("00화면을 지웟습니다.");
								}
								else if(Form1.VoteType == "03") // 다 함께 그리기
								{
									lock (Form1.room.PosList.SyncRoot)
										Form1.room.PosList.Clear();
									Form1.room.SendAll("0300"); // 화면 지우기
									Form1.room.SendAll("6300");
									Form1.f1.AppendRichText("다 함께 그리기 시작.\r\n");
									Form1.room.SendAll("00다 함께 그리기 시작.");
								}
								
							}
							else 
							{
								Form1.room.SendAll("00찬성 "+ Form1.agree +"표, 반대 "+Form1.disagree+"표로 과반수를 넘지못했습니다.");
							}
							Form1.isVote = false;
						}
						mtx.ReleaseMutex();
						// Vote replies are counted but never broadcast raw.
						continue;
					}


					if (str != null)
					{
						// Every remaining line, including the sender's own, goes to all clients.
						Form1.room.SendAll(str);
						continue;
					}
				} 
				catch 
				{
					disconnected = true;
					try { mtx.ReleaseMutex(); } catch (ApplicationException) { } // 투표 처리 중이었다면 뮤텍스를 놓습니다.
				}
			} // end while
			
			// The client is removed before its socket closes, so the leave notice goes only to
			// those still connected.
			Form1.room.RemoveSupporter(this);
			CloseConnection();
		}

		public void Send(string msg)
		{
			try
			{
				m_writer.WriteLine(msg);
				m_writer.Flush();
			}
			catch
			{
				// 끊긴 클라이언트는 자기 수신 스레드가 RemoveSupporter 로 정리합니다.
			}
		}

		public void CloseConnection()
		{
			try
			{
				m_socket.Close();
			}
			catch
			{
				MessageBox.Show("CloseConnection() 에러!");
			}
			
		}

		public override string ToString()
		{
			// Uses the endpoint saved at connect time, so it still works after the socket closes.
			// Displayed names come from this text.
			return m_endPoint.ToString();
		}
		/// <summary>
		/// A named mutex shared by all Supporter threads. Releasing it when it is not owned throws
		/// ApplicationException, which the catch in Receive ignores.
		/// </summary>
		static Mutex mtx = new Mutex(false, "vote"); // 투표용 뮤텍스
	}
}
