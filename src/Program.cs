using System;
using System.Windows.Forms;

namespace 넷페인트서버
{
	internal static class Program
	{
		/// <summary>
		/// 해당 애플리케이션의 주 진입점입니다.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new Form1());
			Environment.Exit(0); // 접속 스레드와 클라이언트 스레드가 남아 있어도 프로그램을 끝냅니다.
		}
	}
	
}
