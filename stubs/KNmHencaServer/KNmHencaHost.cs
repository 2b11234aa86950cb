// Stand-in for the application server: listens on 127.0.0.1 and speaks the net.tcp framing
// protocol with binary SOAP messages, dispatching each request to one KNmHencaService per
// connection (the session). Stop closes the listener and every open connection, as a recycle does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;
using KNmHencaBD.ServiceReference;

namespace KNmHencaServer
{
    public class KNmHencaHost
    {
        const string Ns = "http://kactus";
        const string Soap12 = "http://www.w3.org/2003/05/soap-envelope";
        const string FaultAction = "http://www.w3.org/2005/08/addressing/soap/fault";
        const string ContentType = "application/soap+msbinsession1";

        /// <summary>
        /// Each operation of the contract and its reply action, by its request action.
        /// </summary>
        static readonly Dictionary<string, (MethodInfo Method, string ReplyAction)> operations = new Dictionary<string, (MethodInfo, string)>();

        static KNmHencaHost()
        {
            foreach (MethodInfo m in typeof(IKNmHencaWCF).GetMethods())
            {
                OperationContractAttribute contract = m.GetCustomAttribute<OperationContractAttribute>();
                operations[contract.Action] = (m, contract.ReplyAction);
            }
        }

        private readonly int port;
        private readonly string connectionString;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        public KNmHencaHost(int port, string dbFile)
        {
            this.port = port;
            connectionString = "Data Source=" + dbFile;
            KNmHencaService.CreateTables(connectionString);
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start(listener);
        }

        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients) client.Close();
                clients.Clear();
            }
        }

        private void Accept(object state)
        {
            TcpListener l = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = l.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                Stream s = client.GetStream();
                ReadPreamble(s);
                s.WriteByte(0x0B);
                MessageEncoder encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager buffers = BufferManager.CreateBufferManager(1 << 20, 1 << 24);
                KNmHencaService service = new KNmHencaService(connectionString);
                int record;
                while ((record = s.ReadByte()) == 0x06)
                {
                    int size = ReadSize(s);
                    byte[] buffer = buffers.TakeBuffer(size);
                    s.ReadExactly(buffer, 0, size);
                    Message request = encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, size), buffers, ContentType);
                    ArraySegment<byte> reply = encoder.WriteMessage(Dispatch(service, request), int.MaxValue, buffers);
                    s.WriteByte(0x06);
                    WriteSize(s, reply.Count);
                    s.Write(reply.Array, reply.Offset, reply.Count);
                    buffers.ReturnBuffer(reply.Array);
                }
                if (record == 0x07) s.WriteByte(0x07);
            }
            catch (Exception) { }
            finally
            {
                lock (clients) clients.Remove(client);
                client.Close();
            }
        }

        /// <summary>
        /// Version, mode, via and encoding records, up to the preamble end.
        /// </summary>
        private static void ReadPreamble(Stream s)
        {
            while (true)
            {
                switch (s.ReadByte())
                {
                    case 0x00: s.ReadByte(); s.ReadByte(); break;
                    case 0x01: case 0x03: s.ReadByte(); break;
                    case 0x02: s.ReadExactly(new byte[ReadSize(s)]); break;
                    case 0x0C: return;
                    default: throw new IOException("Unexpected framing record");
                }
            }
        }

        private static int ReadSize(Stream s)
        {
            int size = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = s.ReadByte();
                if (b < 0) throw new IOException("Connection closed");
                size |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0) return size;
            }
        }

        private static void WriteSize(Stream s, int size)
        {
            for (; size >= 0x80; size >>= 7) s.WriteByte((byte)(size | 0x80));
            s.WriteByte((byte)size);
        }

        private static Message Dispatch(KNmHencaService service, Message request)
        {
            Message reply;
            try
            {
                (MethodInfo m, string replyAction) = operations[request.Headers.Action];
                ParameterInfo[] ps = m.GetParameters();
                object[] args = new object[ps.Length];
                using (XmlDictionaryReader r = request.GetReaderAtBodyContents())
                {
                    r.ReadStartElement(m.Name, Ns);
                    for (int i = 0; i < ps.Length; i++)
                        if (!ps[i].IsOut) args[i] = Serializer(ps[i].ParameterType, ps[i].Name).ReadObject(r);
                }
                object result;
                try { result = m.Invoke(service, args); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                reply = Message.CreateMessage(request.Version, replyAction, new Body(w =>
                {
                    w.WriteStartElement(m.Name + "Response", Ns);
                    if (m.ReturnType != typeof(void)) Serializer(m.ReturnType, m.Name + "Result").WriteObject(w, result);
                    for (int i = 0; i < ps.Length; i++)
                        if (ps[i].ParameterType.IsByRef) Serializer(ps[i].ParameterType, ps[i].Name).WriteObject(w, args[i]);
                    w.WriteEndElement();
                }));
            }
            catch (Exception e)
            {
                reply = Message.CreateMessage(request.Version, FaultAction, new Body(w =>
                {
                    w.WriteStartElement("s", "Fault", Soap12);
                    w.WriteStartElement("s", "Code", Soap12);
                    w.WriteElementString("s", "Value", Soap12, "s:Receiver");
                    w.WriteEndElement();
                    w.WriteStartElement("s", "Reason", Soap12);
                    w.WriteStartElement("s", "Text", Soap12);
                    w.WriteAttributeString("xml", "lang", "http://www.w3.org/XML/1998/namespace", "es");
                    w.WriteString(e.Message);
                    w.WriteEndElement();
                    w.WriteEndElement();
                    w.WriteEndElement();
                }));
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        private static DataContractSerializer Serializer(Type type, string name)
        {
            if (type.IsByRef) type = type.GetElementType();
            return new DataContractSerializer(type, name, Ns, new[] { typeof(object[]) });
        }

        private class Body : BodyWriter
        {
            private readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
