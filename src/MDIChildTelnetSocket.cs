////////////////////////////////////////////////////////////////////////////////
//FoxTerm, window with support of console in Telnet
//protocol, used for connection to Telnet server
////////////////////////////////////////////////////////////////////////////////
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Xml.Serialization;
using System.Timers;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace FoxTerm
{
	/// <summary>
	/// MDI terminal window speaking Telnet over one TCP socket; receive, send and keep-alive
	/// callbacks run off the UI thread, so UI changes go through the ThreadSafe helpers.
	/// </summary>
	public class MDIChildTelnet : MDIChild
	{
		private System.Timers.Timer m_keepAliveTimer;

		private Socket m_socket = null;
		/// <summary>
		/// Telnet command codes held as chars because replies are built as strings; each char must
		/// stay below 256 so DispatchMessage can turn it back into one byte.
		/// </summary>
		private char WILL = Convert.ToChar(251);
		private char WONT = Convert.ToChar(252);
		private char DO = Convert.ToChar(253);
		private char DONT= Convert.ToChar(254);
		private char IAC = Convert.ToChar(255);
		private char SB = Convert.ToChar(250);
		private char SE = Convert.ToChar(240);
		/// <summary>
		/// These are the characters '0' and '1', not the byte values 0 and 1, so a subnegotiation
		/// reply built with IS carries the digit character.
		/// </summary>
		private const char IS = '0';
		private const char SEND = '1';

		private object m_connectionWriteLock = new object();
		
		private TelnetData m_telnetData = new TelnetData();

		ArrayList m_ListOptions = new ArrayList();
		string m_strResp = "";
        bool   m_areBytesReceived = false;
		
		/// <summary>
		/// Never read in the shown code; receiving uses m_receiveBuffer only.
		/// </summary>
		byte[] m_byBuff  = new byte[32767];
		byte[] m_receiveBuffer  = new byte[32767];
		object m_sendLock = new Object();

		int    m_nIntervalMS = 0;
		string m_keepAliveCmd = "";

		public MDIChildTelnet()
		{
			m_keepAliveTimer = new System.Timers.Timer();
			m_keepAliveTimer.Elapsed+=new ElapsedEventHandler(OnTimerEvent);	
			
            //Disable transmit  option since we don't know if it is a serial or other device
            contextMenuStrip1.Items.Remove(xmodem128ByteCRC16ToolStripMenuItem);
            contextMenuStrip1.Items.Remove(xmodemToolStripSeparator);
            contextMenuStrip1.Items.Remove(cancelXmodemTransferToolStripMenuItem);
		}
        /////////////////////////////////////////////////////////////////////
		public override string alias()
		{
			return m_telnetData.getAlias(ConnectionData.ATTR_NAME_ALIAS);
		}
        /////////////////////////////////////////////////////////////////////
		public void ConnectCallback(IAsyncResult ar) 
		{
			try 
			{
				m_socket.EndConnect(ar);
				m_areBytesReceived = false;
				AsyncCallback callback = new AsyncCallback(this.OnReceivedData);
				m_socket.BeginReceive( m_receiveBuffer, 0, m_receiveBuffer.Length, 0, callback, m_socket );
				alias();		// cache alias in case something unusual happens

                // Check for host connection.  This check should catch most cases of failure.
                // One situation where this check can fail is if there is an HTTP proxy set up that always
                // returns a connection rather than asking for a password.  In this situation, we speculatively
                // return a successful connection, however, we set up the OnReceivedData handler to do another
                // check for open connection when the first data is received.
                if (!isConnectionOpen()){
                    NotConnectedMenuOptionsThreadSafe();
                    LogError("Could not make connection. Please check that the IP address and port are valid.", "030");
                }
			} 
			catch( SocketException excpt) 
			{
				excpt.ToString();
				LogError("Could not resolve the specified IP address and port", "021");
                NotConnectedMenuOptionsThreadSafe();
			}
            catch (Exception exc)
            {
                LogError(exc.Message, "021");
            }
		}
        /////////////////////////////////////////////////////////////////////
		public void OnReceivedData(IAsyncResult ar)
		{
			try
			{
				if (null == m_socket)
				{
					// The socket is closed.  If we are in OnReceivedData  when the socket
					// is closed we will get an exception.  To avoid the exception we will
					// simply return without calling EndReceive.  This assumes that any further
					// packets should be rejected (just as if the EndReceive call throws an
					// exception.
					return;
				}

				int bytes = m_socket.EndReceive(ar);

                // The first non-empty packet is treated as proof of a live connection; keep-alive
                // and the connected menu start here, not in ConnectCallback.
                if (false == m_areBytesReceived && bytes > 0)
                {
                    m_areBytesReceived = true;
                    alias();		// cache alias in case something unusual happens
                    if (isConnectionOpen())
                    {
                        ConnectedMenuOptionsThreadSafe();
                        StartKeepAlive();
                    }
                    else
                    {
                        NotConnectedMenuOptionsThreadSafe();
                        LogError("Could not make connection. Please check that the IP address and port are valid.", "029");
                    }
                }

				if (bytes > 0)
				{
					// Decodes the whole buffer, not just the received bytes; the Substring below
					// trims it back to the received count.
					string szData = System.Text.Encoding.ASCII.GetString(m_receiveBuffer);

					if(!isRawMode())
					{
						// Strips IAC sequences into m_ListOptions, so the returned text can be
						// shorter than bytes.
						szData = ProcessOptions(m_receiveBuffer, bytes);
					}


					//for some reason recieved data contains garbage beyond nBytes, hence we cut it off
					if (szData != "")
					{ 
						szData = szData.Substring(0, Math.Min(bytes, szData.Length));
						// Any displayed data restarts the keep-alive timer, so the command is only
						// sent after the interval passes with no printable traffic.
						StartKeepAlive();
						DataReceivedBase(szData);
					}

					if (!isRawMode())
					{
						// Must follow ProcessOptions on the same packet, since it replies to and
						// then clears the options gathered there.
						RespondToOptions();
					}

					// set up for another read
				
					AsyncCallback callback = new AsyncCallback(this.OnReceivedData);

					// clear the old data first..
					Array.Clear(m_receiveBuffer, 0, m_receiveBuffer.Length);
					m_socket.BeginReceive( m_receiveBuffer, 0, m_receiveBuffer.Length, 0, callback, m_socket );
				}
				else
				{
					// Zero bytes: the server closed the connection.
					ConnectionClose();
					NotConnectedMenuOptionsThreadSafe();
					LogInfo("Remote host closed the connection.");
				}

			}
			catch ( Exception exc )
			{
				// We have to expect the socket could be closed while we are looping..
				exc.ToString();
			}
		}
        /////////////////////////////////////////////////////////////////////
		public override bool startLogging()
		{
			return startLoggingThreadSafe(m_telnetData.getElement(ConnectionData.ATTR_NAME_LOG_FILENAME), alias());
		}
        /////////////////////////////////////////////////////////////////////
		public override bool stopLogging()
		{
			return stopLoggingThreadSafe(alias());
		}
        /////////////////////////////////////////////////////////////////////
		public override void ProbeDevice(string s)
		{
			try
			{
				ConnectionWrite(s);

				if(isEcho())
				{
					Write(s, MDIChild.WriteContext.eSEND); 
				}
			}
			catch(Exception excpt)
			{
				LogError(excpt.Message, "024");
                NotConnectedMenuOptionsThreadSafe();
			}
		}
        /////////////////////////////////////////////////////////////////////
		public override bool isConnectionOpen()
		{
			bool bSts = false;

			if (null != m_socket)
			{
				bSts = m_socket.Connected;
			}

			return bSts;
		}
		/////////////////////////////////////////////////////////////////////
		public override ConnectionData connectionData()
		{
			//return the form with the updated data 
			return m_telnetData;
		}
		/////////////////////////////////////////////////////////////////////
		public override void setLogFile(string sFilename)
		{
			m_telnetData.SetLog(ConnectionData.ATTR_NAME_LOG_FILENAME, sFilename);
		}
		/////////////////////////////////////////////////////////////////////
		public override void ConnectionWrite(string sText)
	     {
			if(isConnectionOpen())
			{   
				// Line ending rule: "\n" becomes CR LF, or CR NUL when m_isCRLF is false. Text
				// that already holds "\r\n" gains an extra CR, giving CR CR LF.
				if(m_isCRLF)
				{	// Expand <CR> to <CR><LF>.
					sText = sText.Replace("\n", "\r\n");
				}
				else
				{	// Expand <CR> to <CR><0>.
					string acNull = "";
					acNull += Convert.ToChar(13);
					acNull += Convert.ToChar(0);
					sText = sText.Replace("\n", acNull);
				}
		
			    // Post the message for forwarding to the Telnet server
				DispatchMessage(sText);
			}
			else
			{
                NotConnectedMenuOptionsThreadSafe();
                throw (new Exception("Not connected."));
			}
		}
		/////////////////////////////////////////////////////////////////////
		public override void ConnectionWrite(byte[] buffer)
		{
			lock( m_sendLock )
			{
				try
				{
					string value = "";
					// Each byte widens to one char (0..255) only for ProcessRaw display; the
					// original buffer is what gets sent.
					for (int i = 0; i < buffer.Length; i++)
					{
						value = value + (char)buffer[i];
					}

					ProcessRaw( value, false );
					AsyncCallback callback = new AsyncCallback( SendCallback );
					m_socket.BeginSend( buffer, 0, buffer.Length, SocketFlags.None, callback, m_socket );
				}
				catch(SocketException e)
				{
					if (e.SocketErrorCode == SocketError.NotConnected)
					{
						LogError("Not connected.", "022" );
					}
					else
					{
						LogError(e.Message, "023" );
					}
                    NotConnectedMenuOptionsThreadSafe();
				}
				catch( Exception exc )
				{
					// do not set "connected" property in control (avoid race condition..?)
					exc.ToString();
					LogError("Aborting write due to closed connection", "014" );
				}
			}
			return;
		}
		/////////////////////////////////////////////////////////////////////
		protected override bool OpenSessionImpl(ConnectionData cd)
		{
			//get the configuration items from the ConfigData instance and 
			//store them locally
			m_telnetData = (TelnetData)cd;
			try
			{

				LogInfo("Attempting Connection...");

				m_socket = new Socket(AddressFamily.InterNetwork,
									  SocketType.Stream,
									  ProtocolType.Tcp );

				string IPAdd = m_telnetData.getElement(TelnetData.ELEM_NAME_IP_ADDRESS);
				// Parse failures throw here and are logged by the catch below; the socket is
				// already created but not connected.
				int port = Int32.Parse(m_telnetData.getElement(TelnetData.ELEM_NAME_PORT));

				IPAddress ipAdd = System.Net.IPAddress.Parse(IPAdd);
				IPEndPoint remoteEP = new IPEndPoint(ipAdd, port);		
						
				m_socket.Blocking = false;
				AsyncCallback callback = new AsyncCallback( this.ConnectCallback );
				m_socket.BeginConnect( remoteEP, callback, m_socket );				

				int x = 0;
				m_nIntervalMS = 0;
				if (Int32.TryParse(m_telnetData.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE), out x ))
				{
					if(x > 0)
					{
						// Setting is in minutes; 5 gives 5 * 1000 * 60 = 300000 ms. Zero, negative
						// or non-numeric leaves keep-alive off.
						m_nIntervalMS = x * 1000 * 60;
					}
				}
		
				m_keepAliveCmd = m_telnetData.getElement(TelnetData.ATTR_NAME_KEEP_ALIVE_CMD);
				if(m_keepAliveCmd != "")
				{
					// [NOP] becomes IAC NOP (255, 241); OnTimerEvent sends an IAC pair as one
					// write so the two bytes stay together.
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "\\[NOP\\]", "\xFF\xF1");
					
					// Literal backslash escapes in the setting (\n, \b, \t, \r, \a) become control
					// characters; they run after [NOP] so that sequence is left alone.
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "[\\\\][n]", "\n");
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "[\\\\][b]", "\b");
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "[\\\\][t]", "\t");
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "[\\\\][r]", "\r");
					m_keepAliveCmd = System.Text.RegularExpressions.Regex.Replace(m_keepAliveCmd, "[\\\\][a]", "\a");
				}

			}
			catch(Exception exp)
			{

				LogError(exp.Message, "019");
			}

			// Always false, because the connect only finishes later in ConnectCallback.
			return false;
		}
        /////////////////////////////////////////////////////////////////////
		protected override void RawWrite(string sData)
		{
			DispatchMessage(sData);
		}
        /////////////////////////////////////////////////////////////////////
		protected override string startupMacro()
		{
			return m_telnetData.getElement(ConnectionData.ATTR_NAME_START_UP_MACRO_FILENAME);
		}
        /////////////////////////////////////////////////////////////////////
		protected override string getTimestamp()
		{
			string timestamp = "";
			if (m_telnetData.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT) != "")
			{
				timestamp = DateTime.Now.ToString(m_telnetData.getElement(ConnectionData.ATTR_NAME_TIMESTAMP_FORMAT));
			}

			return timestamp;
		}
		/////////////////////////////////////////////////////////////////////
		protected override void ConnectionSetup()
		{
			TelnetDlg settingsDlg = new TelnetDlg();
			settingsDlg.Init(m_telnetData);
			
			//if the user clicked OK, they changed something so perform a "re-Connect"
			if(settingsDlg.ShowDialog() == DialogResult.OK)
			{
                ((Form1)MdiParent).SessionInvalidated(alias() + " connection properties were changed");
				//close the existing connection
				CloseSession();
				// Open the connection with new settings
				OpenSession(settingsDlg.telnetData());
			}
		}
		/////////////////////////////////////////////////////////////////////
		protected override void ConnectionClose()
		{
			//close the connection 
			try
			{
				StopKeepAlive();

				if(m_socket != null)
				{
					// Shutdown throws on a socket that never connected; it is closed all the same.
					try { m_socket.Shutdown(System.Net.Sockets.SocketShutdown.Both); } catch (SocketException) { }
					m_socket.Close();
					m_socket = null;
				}
			}
			catch(Exception exp)
			{
				exp.ToString();
			}

		}
		/////////////////////////////////////////////////////////////////////
		protected override bool CloseSessionImpl()
		{
			bool bRc = false;
			try
			{
				ConnectionClose();
			
				//if there is an alias in the alias field, than use it in the
				//Title, otherwise don't and simply because "Not Connected" 
				if(alias() != "")
				{
					this.Text = alias() + ": Not Connected";
				}
				else
				{
					this.Text = "Not Connected" ;			
				}
				bRc = true;
			}
			catch(Exception exp)
			{
				exp.ToString();
			}
			// Forces true even after an exception, so the caller always sees the session as
			// closed.
			bRc = true;
			return bRc;
		}

		/////Internal functions////////////////////////
		private void StartKeepAlive()
		{
			if(m_nIntervalMS > 0)
			{
				m_keepAliveTimer.Interval = m_nIntervalMS;
				m_keepAliveTimer.Start();
			}
		}
        /////////////////////////////////////////////////////////////////////
		private void StopKeepAlive()
		{
			m_keepAliveTimer.Stop();
		}
        /////////////////////////////////////////////////////////////////////
		private void OnTimerEvent(Object source, ElapsedEventArgs e)
		{
			try
			{
			if(isConnectionOpen())
			{
				for (int x = 0; x < m_keepAliveCmd.Length; x++)
				{
					// A trailing lone 255 has no following byte and falls through to SendChar by
					// itself.
					if(m_keepAliveCmd[x] == IAC && ((x+1) < m_keepAliveCmd.Length)) //IAC (255) followed by data
					{
						string data = "";
						data += m_keepAliveCmd[x];
						// Advances x past the option byte so it is not sent twice.
						data += m_keepAliveCmd[++x];
						ConnectionWrite(data);
					}
					else
					{
						SendChar(m_keepAliveCmd[x]);
					}
					// 20 ms between characters; a 50-char command takes about a second and holds
					// this timer thread meanwhile.
					System.Threading.Thread.Sleep(20);
				}
			}
			else
			{
				LogError("Could not connect to the remote host. Keep alive is now disabled.", "032");
				StopKeepAlive();
                NotConnectedMenuOptionsThreadSafe();
			}
			}
			catch(Exception e2)
			{
				e2.ToString();
				LogError("Could not connect to the remote host. Keep alive is now disabled.", "033");
				StopKeepAlive();
                NotConnectedMenuOptionsThreadSafe();
			}
		}

        /////////////////////////////////////////////////////////////////////
		private void SendCallback(IAsyncResult ar)
		{
			try
			{
				m_socket.EndSend( ar );
			}
			catch ( Exception sendx )
			{
				// pesky winsock 10053 error..
				System.Console.WriteLine( sendx.ToString() );
			}
		}
		/////////////////////////////////////////////////////////////////////
		private  void DispatchMessage( string strText)
		{
			// Shared with the byte overload so both the BeginSend calls and the order of the
			// ProcessRaw echo stay serialised.
			lock( m_sendLock )
			{
				if( strText.Length > 0 )
				{
					try
					{
						byte[] sendBytes;
						sendBytes = new byte[strText.Length];
						for (int i = 0; i < strText.Length; i++)
						{
							// A char above 255 has no byte and is sent as '?'.
							byte b = strText[i] < 256 ? Convert.ToByte(strText[i]) : (byte)'?';
							sendBytes[i] = b;
						}
						ProcessRaw( strText, false );
						AsyncCallback callback = new AsyncCallback( this.SendCallback );
						m_socket.BeginSend( sendBytes, 0, sendBytes.Length, SocketFlags.None, callback, m_socket );
					}
					catch(SocketException e)
					{
						if (e.SocketErrorCode == SocketError.NotConnected)
						{
							LogError("Not connected.", "022" );
						}
						else
						{
							LogError(e.Message, "023");
						}
                        NotConnectedMenuOptionsThreadSafe();
					}
					catch( Exception exc )
					{
						// do not set "connected" property in control (avoid race condition..?)
						exc.ToString();
						LogError("Aborting write to closed connection", "036");
					}
				}
			}
			return;
		}
		/////////////////////////////////////////////////////////////////////
		private void ArrangeReply(string strOption)
		{
				try        
				{
					// Options are built as exactly three chars by ProcessOptions, so shorter
					// entries are ignored.
					if(strOption.Length < 3)
					{
						return;
					}
					
					//in the following assume we have a complete IAC, DO ECHO
					char eOpt1 = Convert.ToChar(strOption[1]);
					char eOpt2 = Convert.ToChar(strOption[2]);

					//if the IAC were followed by a regular char, strOption length can't be less than 3
					
					// IAC goes out only in front of a reply: DO, DONT, WILL and WONT get it here,
					// SB below.
					if (eOpt1 == DO || eOpt1 == DONT || eOpt1 == WILL || eOpt1 == WONT)
					{
						m_strResp += IAC;
					}
					
					// Options 1 and 3 are accepted (WILL/DO); every other option is refused with
					// WONT or DONT.
					if ((eOpt2 != Convert.ToChar(1)) && (eOpt2 != Convert.ToChar(3)))
					{
						if(eOpt1 == DO)
						{
							// A DO is refused with WONT for the same option.
							m_strResp += WONT;
							m_strResp += eOpt2;
						}
						if(eOpt1 == DONT)
						{
							m_strResp += WONT;
							m_strResp += eOpt2;
						}
						if(eOpt1 == WILL)
						{
							m_strResp += DONT;
							m_strResp += eOpt2;
						}
						if(eOpt1 == WONT)
						{
							m_strResp += DONT;
							m_strResp += eOpt2;
						}
					}else 
					{
						if(eOpt1 == DO)
						{
							m_strResp += WILL;
							m_strResp += eOpt2;
						}
						if(eOpt1 == DONT)
						{
							m_strResp += WONT;
							m_strResp += eOpt2;
						}
						if(eOpt1 == WILL)
						{
							m_strResp += DO;
							m_strResp += eOpt2;
						}
						if(eOpt1 == WONT)
						{
							m_strResp += DONT;
							m_strResp += eOpt2;
						}
						if(eOpt1 == SB)
						{
							// strOption[3] never exists for the three-char options built by
							// ProcessOptions, so this throws and the catch shows a warning box.
							char eOpt3 = Convert.ToChar(strOption[3]);
							if(eOpt3 == SEND)
							{
								m_strResp += IAC;
								m_strResp += SB;
								m_strResp += eOpt2;
								m_strResp += IS;
								m_strResp += IAC;
								m_strResp += SE;
							}
						}
					}
				}
				catch(Exception exp)
				{
					MessageBox.Show(exp.Message, "015 FoxTerm Connection Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
		}
		/////////////////////////////////////////////////////////////////////
		private void RespondToOptions()
		{
			try
			{
				for(int i = 0; i < m_ListOptions.Count; i++)
				{
					string strOption = (string)m_ListOptions[i];
					ArrangeReply( strOption);
				}
				if(m_strResp.Length > 0)
				{
					// Replies for the whole packet go out in a single send.
					DispatchMessage((string)m_strResp.Clone());
				}
				m_strResp = "";	//reinitializing reply tring adn array
				m_ListOptions.Clear();
			}
			catch(System.Exception excpt)
			{
				MessageBox.Show(excpt.Message, "Error 099");
			}
			return;
		}
		//////////////////////////////////////////////////////////////////////
		private string ProcessOptions(byte[] receiveBuffer, int nBytesReceived)
		//looks for IAC in the bytestream and takes out 3 bytes with option if it is found
		//the rest of the stream is converted into a readable string
		{
			string szData = "";
			for(int i = 0; i < nBytesReceived; i++)
			{
				// A byte is compared with the char 255, so this matches the IAC byte.
				if(m_receiveBuffer[i] == IAC)
				{
					// An IAC in the last two bytes of a packet is dropped with no data kept, so a
					// sequence split across packets is lost.
					if((i+2) < nBytesReceived)
					{
						string strOption = "";
						int nCommand = m_receiveBuffer[++i];
						// Commands below SB (SE, NOP, GA and the like) are two bytes long.
						if (nCommand < SB)
						{
							continue;
						}
						int nOption = m_receiveBuffer[++i];

						strOption += IAC;
						strOption += Convert.ToChar(nCommand);
						strOption += Convert.ToChar(nOption);

						m_ListOptions.Add(strOption);
						ProcessRaw(strOption, true );
					}
				}
				else
				{
					// Each byte maps straight to one char, with no encoding applied.
					szData += (char)m_receiveBuffer[i];
				}
			}
			return szData;
		}
	}
}
