/*
 * Carries length-prefixed string messages over a local named pipe in one of two roles. A server
 * calls CreatePipe, waits in ConnectOpen, then reads and writes on the accepted stream; a client
 * only records a name in ConnectTo, and each Write opens a fresh connection that the following
 * Read uses. Failures go to Debug and reach callers only as false or null.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;

namespace DSS.UpdateManagerLibrary
{
    /// <summary>名前付きパイプでメッセージを送受信する</summary>
    /// <remarks>
    /// サーバーは１回の要求毎にパイプを作り直す。クライアントは Write の度に新しく接続する。
    /// メッセージは BinaryWriter.Write(string) の形式（長さ＋UTF-8）で１件ずつ送る。
    /// </remarks>
    public class NamedPipeMethod
    {
        // クライアントの接続タイムアウト（ミリ秒）
        private const int CONNECT_TIMEOUT = 5000;
        // 接続先のパイプ名（クライアント）
        private string _name = null;
        // サーバー側のパイプ
        private NamedPipeServerStream _server = null;
        // 送受信に使うパイプ
        private PipeStream _stream = null;

        /// <summary>サーバー側のパイプを作成する</summary>
        public Boolean CreatePipe(string name)
        {
            try
            {
                // At most one instance per name, so a second CreatePipe on a name still open
                // returns false.
                _server = new NamedPipeServerStream(name, PipeDirection.InOut, 1);
                _stream = _server;
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>クライアントの接続を待つ（パイプが閉じられたら false）</summary>
        public Boolean ConnectOpen()
        {
            try
            {
                _server.WaitForConnection();
                return true;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return false;
            }
        }

        /// <summary>クライアントの接続先を設定する（接続は Write の時に行う）</summary>
        public Boolean ConnectTo(string name)
        {
            _name = name;
            return true;
        }

        /// <summary>メッセージを１件送る</summary>
        public void Write(string text)
        {
            try
            {
                if (_name != null)
                {
                    // Dropping the previous connection means only the reply to the latest Write
                    // can be read.
                    Close();
                    NamedPipeClientStream client = new NamedPipeClientStream(".", _name, PipeDirection.InOut);
                    lock (this)
                    {
                        _stream = client;
                    }
                    // If no server answers within five seconds, the exception is swallowed and the
                    // message is lost.
                    client.Connect(CONNECT_TIMEOUT);
                }
                // Neither this writer nor the reader in Read is disposed, since disposing them
                // would also close the pipe stream.
                BinaryWriter writer = new BinaryWriter(_stream);
                writer.Write(text);
                writer.Flush();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>メッセージを１件受け取る（相手がいない、閉じられた時は null）</summary>
        public string Read()
        {
            try
            {
                // Reads a 7-bit-encoded length and then that many UTF-8 bytes; end of stream or a
                // null _stream throws and yields null.
                return new BinaryReader(_stream).ReadString();
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.Message);
                return null;
            }
        }

        /// <summary>パイプを閉じる</summary>
        public void Close()
        {
            lock (this)
            {
                if (_stream != null)
                {
                    _stream.Dispose();
                    _stream = null;
                }
            }
        }
    }
}
