/*
 * Wraps a UdpClient bound to a local port picked by the OS: it sends datagrams to the broker's
 * remote endpoint and hands each received datagram of valid length to the broker as a
 * MemoryStream. The state is an int that is swapped with Interlocked so other threads can read it,
 * while syncRoot guards the socket and the receive thread. Calls go in order: SetBroker with
 * CONNECTING, then Prepare, which creates the socket and starts a background thread running
 * RecvFromLoop, and then Send. Disconnecting marks a shutdown in progress so that receive errors
 * go unlogged, and Dispose calls Close to end the socket and thread.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;

namespace Cocoon.Network
{
    class UdpSocket : IDisposable
    {
        protected readonly object syncRoot = new object();

        /// <summary>
        /// Stored as int rather than SocketState because Interlocked.Exchange has no overload for
        /// the enum type.
        /// </summary>
        protected int _state = (int)SocketState.DISCONNECTED;
        protected INetworkBroker _broker;
        protected Thread _recvThread = null;

        protected UdpClient _sock;
        private bool _disposed = false;

        /// <summary>
        /// Each field is swapped atomically on its own, not both together; Prepare only succeeds if
        /// the state set here is CONNECTING.
        /// </summary>
        internal void SetBroker(INetworkBroker broker, SocketState state)
        {
            Interlocked.Exchange(ref this._broker, broker);
            Interlocked.Exchange(ref this._state, (int)state);
        }
        
        
        internal SocketState State
        {
            get
            {
                return (SocketState)_state;
            }
            private set
            {
                Interlocked.Exchange(ref this._state, (int)value);
            }
        }

        internal void Disconnecting()
        {
            State = SocketState.DISCONNECTING;
        }

        private void Close()
        {
            // This early return makes repeated Close calls do nothing, including the one from
            // Dispose.
            if (State == SocketState.DISCONNECTED)
                return;

            // 지우기 전에 먼저 지운다고 표시한다.
            State = SocketState.DISCONNECTED;

            // RecvFromLoop reads State without taking this lock, so setting DISCONNECTED first
            // lets it treat the exception from the closed socket as an expected shutdown and leave
            // without logging.
            lock (syncRoot)
            {
                try
                {
                    if (_sock != null)
                    {
                        _sock.Close();
                        _sock = null;
                    }

                    // recv 에서 멈출 수 있으니 abort() 호출
                    if (_recvThread != null)
                    {
                        _recvThread.Abort();
                        _recvThread = null;
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        internal bool Prepare()
        {
            // 백그라운드 동기화 자료구조에 동기화
            lock (syncRoot)
            {
                // socket 시작이 잘못되었음 
                if (State != SocketState.CONNECTING)
                {
                    _broker.Debug(LogFilter.FilterLevel.Error, "_sock is already in use");
                    return false;
                }


                // 소켓 생성
                try
                {
                    // Port 0 lets the OS choose a free local port; the client is never connected,
                    // so each Send names the endpoint.
                    _sock = new UdpClient(0);
                }
                catch (Exception ex)
                {
                    _broker.Debug(LogFilter.FilterLevel.Error, ex.ToString());

                    // State is still CONNECTING here, so Close runs fully and leaves DISCONNECTED;
                    // another Prepare then fails until SetBroker sets CONNECTING again.
                    Close();
                    return false;
                }

                // loop recv thread 초기화
                if (this._recvThread != null)
                {
                    // A receive thread left from an earlier Prepare would still be blocked on the
                    // old socket, so it is ended before its field is replaced.
                    this._recvThread.Abort();
                }

                this._recvThread = new Thread(new ThreadStart(RecvFromLoop));
                this._recvThread.Name = "cocoon receive thread";
                // As a background thread it does not keep the process alive on exit.
                this._recvThread.IsBackground = true;
                
                this._recvThread.Start();
            }

            return true;
        }

        internal bool Send(byte[] data)
        {
            return this.Send(data, data.Length);
        }

        internal bool Send(byte[] data, int length)
        {
            bool result = false;

            // This check runs without the lock; if Close runs after it, the null check inside the
            // lock catches it and false is returned.
            if (this.State == SocketState.DISCONNECTED)
                return false;

            // 일반적인 소켓 Send 함수
            try
            {
                lock (syncRoot)
                {
                    // 왠만하면 소켓이 있다...
                    if (_sock != null)
                    {
                        // 정확하게 보낸 만큼 리턴
                        result = (_sock.Send(data, length, _broker.RemoteEndPoint) == length);
                    }
                }
            }
            catch (Exception ex)
            {
                _broker.Debug(LogFilter.FilterLevel.Error, "Fail to Send Data " + ex.ToString()); 
                result = false;
            }

            return result;
        }

        void asyncRecv(IAsyncResult res)
        {
            if (this.State == SocketState.DISCONNECTED)
                return;

            byte[] data = null;
            IPEndPoint EP = null;

            lock (syncRoot)
            {
                EP = new IPEndPoint(IPAddress.Any, 8000);

                // 소켓이 존재하지 않았으면 여기서 끝
                if (_sock == null)
                    return;

                // EndReceive overwrites EP with the sender's address.
                data = _sock.EndReceive(res, ref EP);
            }

            // inproc을 위해 방어함.
            // A datagram out of range is dropped; receiving goes on.
            if (data == null || data.Length < UdpPeer.MTU_HEADER_LENGTH || data.Length > UdpPeer.MTU)  
            {
                _broker.Debug(LogFilter.FilterLevel.Error, string.Format("The length of received data[{0}] is out of range between {1} and {2}", data.Length, UdpPeer.MTU_HEADER_LENGTH, UdpPeer.MTU));
            }
            else
            {
                var ms = new MemoryStream(data);
                _broker.OnRecv(ms);
            }
            
            // The callback re-arms itself only while the socket exists, so Close, which nulls
            // _sock, ends the chain.
            lock (syncRoot)
            {
                // 소켓이 존재하지 않았으면 여기서 끝
                if (_sock == null)
                    return;
                
                // begin again
                _sock.BeginReceive(new AsyncCallback(asyncRecv), null);
            }
        }

        protected void RecvFromLoop()
        {
            // State is read again on every pass, but a DISCONNECTED set by Close is only seen
            // after the blocking Receive returns or throws.
            while (State != SocketState.DISCONNECTED)
            {
                try
                {
                    IPEndPoint source = new IPEndPoint(IPAddress.Any, 0);

                    // Blocks until a datagram arrives; closing the socket makes this throw, which
                    // ends the loop through the catch blocks below.
                    byte[] data = _sock.Receive(ref source);
                  
                    // inproc을 위해 방어함.
                    // A datagram out of range is dropped; the loop goes on receiving.
                    if (data == null || data.Length < UdpPeer.MTU_HEADER_LENGTH || data.Length > UdpPeer.MTU)
                    {
                        _broker.Debug(LogFilter.FilterLevel.Error, string.Format("The length of received data[{0}] is out of range between {1} and {2}", data.Length, UdpPeer.MTU_HEADER_LENGTH, UdpPeer.MTU));
                        continue;
                    }

                    var ms = new MemoryStream(data);
                    _broker.OnRecv(ms);
                }
                catch (SocketException ex)
                {
                    // During DISCONNECTING or DISCONNECTED the exception comes from shutdown and
                    // is not logged; in every case the loop exits and is not restarted.
                    if (State != SocketState.DISCONNECTING && State != SocketState.DISCONNECTED)
                    {
                        _broker.Debug(LogFilter.FilterLevel.Error, ex.ToString());                   
                    }

                    break;
                }
                catch (Exception ex)
                {
                    if (State != SocketState.DISCONNECTING && State != SocketState.DISCONNECTED)
                    {
                        _broker.Debug(LogFilter.FilterLevel.Error, ex.ToString());
                    }

                    break;
                }
            }
        }

        #region Dispose
        public void Dispose()
        {
            // The flag stops a second Dispose from running the body again.
            if (_disposed)
                return;

            _disposed = true;

            if (State != SocketState.DISCONNECTED)
                Close();

            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
