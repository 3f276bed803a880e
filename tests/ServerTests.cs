/*
 * Exercises the Form1 server end to end over loopback TCP. The constructor resets the static room
 * and the vote and game flags, picks a free port, and starts the server by invoking the start
 * handler through reflection. Tests then open Client sockets, send UTF-8 lines and assert the
 * exact lines each client reads, in order. Join keeps every live client's stream in step by
 * consuming the join notice and user list on all of them. Dispose makes the remaining clients
 * leave one at a time before disposing the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using 넷페인트서버;

// Form1 의 상태(room, isVote, isGame1 ...)는 static 이므로 테스트는 한 클래스에서 차례로 돕니다.
public class ServerTests : IDisposable
{
	const string Ip = "127.0.0.1";
	readonly Form1 form = new Form1();
	readonly int port;
	readonly List<Client> clients = new List<Client>();

	public ServerTests()
	{
		// Form1 keeps this state in static fields, so a fresh Room is needed or lines and votes
		// from the previous test leak into this one.
		Form1.room = new Room();
		Form1.isVote = false;
		Form1.isGame1 = false;
		Form1.Game1_Result = null;

		// Binding port 0 lets the OS choose a free port, and the probe is stopped so the server
		// can bind that port itself.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();

		Control<TextBox>("textBox1").Text = port.ToString();
		Click("button1_Click");
		// button2 becomes enabled once the start handler has finished, which is used as the sign
		// that the server is listening.
		WaitFor(() => Control<Button>("button2").Enabled);
	}

	public void Dispose()
	{
		// 한 명씩 나가야 나머지에게 보내는 퇴장 알림이 끊긴 소켓에 닿지 않습니다.
		foreach (Client c in clients)
			if (!c.Left)
				c.Leave();
		form.Dispose();
	}

	[Fact]
	public void StartServer_ListensOnEveryAddressAndSwitchesButtons()
	{
		Assert.Equal("서버를 시작합니다.\r\n", form.richTextBox1.Text);
		Assert.False(Control<TextBox>("textBox1").Enabled);
		Assert.False(Control<Button>("button1").Enabled);
		// The listener is a private field, so reflection reads it to check that it is bound to
		// IPAddress.Any on the chosen port.
		TcpListener listener = (TcpListener)typeof(Form1).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		Assert.Equal(new IPEndPoint(IPAddress.Any, port), listener.LocalEndpoint);
		Join();
	}

	[Fact]
	public void Join_AnnouncesUserListAndReplaysHistory()
	{
		Client a = Join();
		a.Send("02 1,1,2,2");
		a.Send("06 3");
		a.Expect("02 1,1,2,2", "06 3");

		Client b = Join();
		b.Expect("02 1,1,2,2", "06 3");

		// 접속하자마자 끊는 클라이언트가 있어도 다음 접속을 받고, 끊긴 사람은 사람 수에 남지 않습니다.
		for (int i = 0; i < 20; i++)
			new Client(port).Reset();
		// Skip is needed because this client first receives its own join notice, the user list and
		// the replayed drawing lines before its chat echo; Persons == 3 counts only a, b and c.
		Client c = new Client(port);
		c.Send("00다음");
		c.Skip("00[" + Ip + "] 다음");
		WaitFor(() => Form1.room.Persons == 3);
		c.Reset();
	}

	[Fact]
	public void Chat_ReachesEveryoneWithSenderIp()
	{
		Client a = Join(), b = Join();
		b.Send("00안녕하세요");
		a.Expect("00[" + Ip + "] 안녕하세요");
		b.Expect("00[" + Ip + "] 안녕하세요");
	}

	[Fact]
	public void Drawing_IsStoredAndRelayed_OtherCodesOnlyRelayed()
	{
		Client a = Join(), b = Join();
		string[] lines = { "02 a", "04 b", "05 c", "06 d", "09 e" };
		foreach (string line in lines)
			a.Send(line);
		b.Expect(lines);
		a.Expect(lines);
		// The 09 line is relayed to both clients but is not kept in PosList, which stores only
		// codes 02 to 06.
		Assert.Equal(new object[] { "02 a", "04 b", "05 c", "06 d" }, Form1.room.PosList.ToArray());
	}

	[Fact]
	public void AdminClear_EmptiesHistoryAndTellsEveryone()
	{
		Client a = Join();
		a.Send("02 a");
		a.Expect("02 a");
		Click("button2_Click");
		a.Expect("0300", "00서버관리자가 화면을 지웟습니다.");
		Assert.Empty(Form1.room.PosList);
		Assert.EndsWith("화면을 지웟습니다.\r\n", form.richTextBox1.Text);
	}

	[Fact]
	public void Vote_ClearCarriesWhenAllAgree_SecondProposalIgnored()
	{
		Client a = Join(), b = Join();
		a.Send("5002");
		Both(a, b, "50[" + Ip + "] 님이 화면지우기를 제안했습니다.");
		Assert.Contains("님이 화면지우기를 제안했습니다.", form.richTextBox1.Text);
		b.Send("5003"); // 투표 중의 제안은 버립니다.
		a.Send("5100");
		b.Send("5100");
		// Two votes for and none against pass, so the clear is followed by the 0300 command.
		Both(a, b, "00찬성 2표, 반대 0표로 과반수를 넘었습니다.", "0300", "00화면을 지웟습니다.");
	}

	[Fact]
	public void Vote_TieFails_LeaveCancels_DrawTogetherCarries()
	{
		Client a = Join(), b = Join();
		a.Send("5003");
		Both(a, b, "50[" + Ip + "] 님이 다 함께 그리기를 제안했습니다.");
		a.Send("5100");
		b.Send("5101");
		// With one vote for and one against it is a tie, which counts as no majority.
		Both(a, b, "00찬성 1표, 반대 1표로 과반수를 넘지못했습니다.");

		a.Send("5003");
		Both(a, b, "50[" + Ip + "] 님이 다 함께 그리기를 제안했습니다.");
		b.Leave();
		// When a voter leaves during a vote, a reads the leave notice, then the new user list,
		// then the cancel message.
		a.Expect("00[" + Ip + "] 님이 나가셨습니다.", "01" + Ip, "00투표취소!");

		a.Send("5003");
		a.Send("5100");
		// a alone is the whole room, so one vote for is a majority, and 6300 follows the clear.
		a.Expect("50[" + Ip + "] 님이 다 함께 그리기를 제안했습니다.", "00찬성 1표, 반대 0표로 과반수를 넘었습니다.", "0300", "6300", "00다 함께 그리기 시작.");
	}

	[Fact]
	public void Game_TurnsAnswerAndSkipWrapToFirst()
	{
		Client a = Join(), b = Join();
		a.Send("5001");
		Both(a, b, "50[" + Ip + "] 님이 그림맞추기 게임을 제안했습니다.");
		a.Send("5100");
		b.Send("5100");
		Both(a, b, "00찬성 2표, 반대 0표로 과반수를 넘었습니다.", "0300", "00그림맞추기 게임 시작.", "6000", "6200");
		// Only the drawer, here a, reads 61.
		a.Expect("61");
		Both(a, b, "00[" + Ip + "] 님 차례입니다.");

		a.Send("70사과");
		// The hint gives the length of the answer set with 70, which is two characters here.
		Both(a, b, "00답은 2글자 입니다.");
		b.Send("00사과");
		Both(a, b, "00[" + Ip + "] 사과", "00{{" + Ip + "}} 님 정답입니다! ", "0300", "6200");
		b.Expect("61");
		Both(a, b, "00[" + Ip + "] 님 차례입니다.");
		a.Send("00사과"); // 맞힌 답은 다음 답이 정해질 때까지 정답이 아닙니다.
		Both(a, b, "00[" + Ip + "] 사과");

		// b is last in turn order, so skipping with 71 wraps the turn back to a.
		b.Send("71"); // 마지막 사람 다음은 처음 사람
		Both(a, b, "6200");
		a.Expect("61");
		Both(a, b, "00[" + Ip + "] 님 차례입니다.", "00답을 입력하지 않아서 다음사람에게 턴이 넘어갑니다.");

		Client c = Join();
		// A client who joins mid-game reads 6000 right after its join lines.
		c.Expect("6000");

		a.Leave(); // 그리던 사람이 나가면 다음 사람 차례
		Both(b, c, "6200");
		b.Expect("61");
		Both(b, c, "00[" + Ip + "] 님 차례입니다.", "00[" + Ip + "] 님이 나가셨습니다.");
	}

	[Fact]
	public void Leave_OthersAreToldAndConnectionClosed_EvenOnReset()
	{
		Client a = Join(), b = Join(), c = Join();
		c.Leave();
		Both(a, b, "00[" + Ip + "] 님이 나가셨습니다.", "01" + Ip + "," + Ip);
		Assert.Contains("접속종료 " + Ip + ":", form.richTextBox1.Text);

		b.Reset();
		a.Expect("00[" + Ip + "] 님이 나가셨습니다.", "01" + Ip);
		a.Send("00아직");
		a.Expect("00[" + Ip + "] 아직");
	}

	Client Join()
	{
		Client c = new Client(port);
		string joined = "00[" + Ip + "] 님이 들어오셨습니다.";
		// The list holds one Ip per live client plus the newcomer, so with two live clients it is
		// three Ips joined by commas.
		string users = "01" + string.Join(",", Enumerable.Repeat(Ip, clients.FindAll(x => !x.Left).Count + 1));
		foreach (Client other in clients)
			if (!other.Left)
				other.Expect(joined, users);
		clients.Add(c);
		c.Expect(joined, users);
		// 접속 로그가 써진 다음에 보내야 로그의 순서가 정해집니다.
		WaitFor(() => form.richTextBox1.Text.Split(new[] { "새로운 접속 " + Ip + ":" }, StringSplitOptions.None).Length == clients.Count + 1);
		return c;
	}

	static void Both(Client a, Client b, params string[] lines)
	{
		a.Expect(lines);
		b.Expect(lines);
	}

	T Control<T>(string name)
	{
		return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
	}

	void Click(string handler)
	{
		typeof(Form1).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, EventArgs.Empty });
	}

	static void WaitFor(Func<bool> done)
	{
		// This polls up to 100 times, 50 ms apart, about 5 s in total. The final assert calls
		// done() again without the NullReferenceException guard.
		for (int i = 0; i < 100 && !Try(done); i++)
			Thread.Sleep(50);
		Assert.True(done());
	}

	// Mono 의 RichTextBox 는 다른 스레드가 쓰는 중에 읽으면 예외를 냅니다.
	static bool Try(Func<bool> done)
	{
		try { return done(); }
		catch (NullReferenceException) { return false; }
	}

	// 넷페인트 클라이언트 역할: 127.0.0.1 로 접속해 한 줄씩 보내고 읽습니다.
	class Client
	{
		readonly TcpClient tcp;
		readonly StreamReader reader;
		readonly StreamWriter writer;
		public bool Left;

		public Client(int port)
		{
			tcp = new TcpClient(Ip, port);
			// With a 5 s receive timeout, a missing line makes ReadLine throw instead of hanging
			// the test.
			tcp.ReceiveTimeout = 5000;
			reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
			// UTF8Encoding(false) writes no byte order mark, so the server does not see one before
			// the first line.
			writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true };
		}

		public void Send(string line)
		{
			writer.WriteLine(line);
		}

		public void Expect(params string[] lines)
		{
			foreach (string line in lines)
				Assert.Equal(line, reader.ReadLine());
		}

		// line 이 올 때까지 다른 줄은 건너뜁니다.
		public void Skip(string line)
		{
			string got;
			// A null from ReadLine means the server closed the connection before the wanted line
			// arrived, and the assert then fails.
			while ((got = reader.ReadLine()) != line)
				Assert.NotNull(got);
		}

		// 보내기를 닫고, 서버가 연결을 닫을 때까지 읽습니다.
		public void Leave()
		{
			Left = true;
			tcp.Client.Shutdown(SocketShutdown.Send);
			// Reading to end of stream consumes every pending line until the server closes its
			// side.
			while (reader.ReadLine() != null) { }
			tcp.Close();
		}

		// 연결을 RST 로 끊습니다.
		public void Reset()
		{
			Left = true;
			// A linger time of zero makes Close abort the connection with RST instead of a normal
			// FIN.
			tcp.Client.LingerState = new LingerOption(true, 0);
			tcp.Close();
		}
	}
}
