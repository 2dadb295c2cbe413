// Listener of the stand-in application server. It speaks WCF's net.tcp protocol (.NET Message
// Framing, duplex session, binary session encoding) on 127.0.0.1 and hands each request to the
// KNmObrato object of its connection, so that a real WCF client talks to it unchanged.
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
using System.Threading.Tasks;
using System.Xml;
using ComServiceBridge.ServiceReference;

namespace AppServer
{
    public class Servidor
    {
        const string Espacio = "http://kactus";
        const string Contrato = Espacio + "/IKNmObratoWCF/";

        TcpListener listener;
        readonly List<TcpClient> conexiones = new List<TcpClient>();

        /// <summary>Data shared by all sessions: the providers' data by name plays the database.</summary>
        public readonly Dictionary<string, Proveedor> Proveedores = new Dictionary<string, Proveedor>();
        public readonly Dictionary<string, int> Salidas = new Dictionary<string, int>();
        public int Sesiones;

        /// <summary>Port to listen on; 0 takes a free one, which Iniciar then keeps.</summary>
        public int Puerto { get; private set; }

        public Servidor(int puerto)
        {
            Puerto = puerto;
        }

        public void Iniciar()
        {
            listener = new TcpListener(IPAddress.Loopback, Puerto);
            listener.Start();
            Puerto = ((IPEndPoint)listener.LocalEndpoint).Port;
            TcpListener actual = listener;
            new Thread(() => Aceptar(actual)) { IsBackground = true }.Start();
        }

        /// <summary>Stops the listener and closes the open connections, which drops their sessions.</summary>
        public void Detener()
        {
            listener.Stop();
            lock (conexiones)
            {
                foreach (TcpClient conexion in conexiones)
                    conexion.Close();
                conexiones.Clear();
            }
        }

        void Aceptar(TcpListener actual)
        {
            try
            {
                while (true)
                {
                    TcpClient conexion = actual.AcceptTcpClient();
                    lock (conexiones)
                        conexiones.Add(conexion);
                    Task.Run(() => Atender(conexion));
                }
            }
            catch (SocketException)
            {
                // The listener was stopped.
            }
        }

        /// <summary>One session a connection: its records are read and answered until an end record.</summary>
        void Atender(TcpClient conexion)
        {
            NetworkStream red = conexion.GetStream();
            MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
            BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
            KNmObrato sesion = new KNmObrato(this);
            try
            {
                while (true)
                {
                    // Version, mode, encoding and via are read and skipped unchecked, so any
                    // service name is accepted and decoding always uses the binary session
                    // encoder. A WCF listener answers an unsupported value or an unknown via with
                    // a fault record instead.
                    switch (red.ReadByte())
                    {
                        case 0x00: // version record: major, minor
                            red.ReadByte();
                            red.ReadByte();
                            break;
                        case 0x01: // mode record
                        case 0x03: // known encoding record
                            red.ReadByte();
                            break;
                        case 0x02: // via record
                            red.ReadExactly(new byte[LeerTamano(red)]);
                            break;
                        case 0x0C: // preamble end
                            red.WriteByte(0x0B);
                            break;
                        case 0x06: // sized envelope
                            int tamano = LeerTamano(red);
                            byte[] entrada = buffers.TakeBuffer(tamano);
                            red.ReadExactly(entrada, 0, tamano);
                            Message peticion = codificador.ReadMessage(new ArraySegment<byte>(entrada, 0, tamano), buffers, codificador.ContentType);
                            ArraySegment<byte> salida = codificador.WriteMessage(Despachar(sesion, peticion, codificador.MessageVersion), int.MaxValue, buffers);
                            red.WriteByte(0x06);
                            EscribirTamano(red, salida.Count);
                            red.Write(salida.Array, salida.Offset, salida.Count);
                            buffers.ReturnBuffer(salida.Array);
                            break;
                        case 0x07: // end record
                            red.WriteByte(0x07);
                            return;
                        default:
                            return;
                    }
                }
            }
            catch (IOException)
            {
                // The connection was closed.
            }
            finally
            {
                lock (conexiones)
                    conexiones.Remove(conexion);
                conexion.Close();
            }
        }

        static int LeerTamano(Stream red)
        {
            int valor = 0;
            for (int desplazamiento = 0; ; desplazamiento += 7)
            {
                int octeto = red.ReadByte();
                if (octeto < 0)
                    throw new IOException("Conexión cerrada");
                valor |= (octeto & 0x7F) << desplazamiento;
                if ((octeto & 0x80) == 0)
                    return valor;
            }
        }

        static void EscribirTamano(Stream red, int valor)
        {
            for (; valor >= 0x80; valor >>= 7)
                red.WriteByte((byte)(valor | 0x80));
            red.WriteByte((byte)valor);
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Espacio, new[] { typeof(object[]) });
        }

        /// <summary>
        /// Calls the member named by the request's Action with the in and ref parameters of its body.
        /// Its reply holds the result and the ref and out parameters; an exception becomes a fault.
        /// </summary>
        Message Despachar(KNmObrato sesion, Message peticion, MessageVersion version)
        {
            string nombre = peticion.Headers.Action.Substring(Contrato.Length);
            MethodInfo metodo = typeof(IAppServerService).GetMethod(nombre);
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] valores = new object[parametros.Length];
            XmlDictionaryReader lector = peticion.GetReaderAtBodyContents();
            lector.ReadStartElement(nombre, Espacio);
            foreach (ParameterInfo parametro in parametros)
            {
                if (!parametro.IsOut)
                    valores[parametro.Position] = Serializador(parametro.ParameterType, parametro.Name).ReadObject(lector);
            }
            Message respuesta;
            try
            {
                object resultado;
                // Every call of every connection runs under this one lock. A WCF service with
                // per-session instances runs the calls of different sessions at once.
                lock (this)
                    resultado = metodo.Invoke(sesion, valores);
                respuesta = Message.CreateMessage(version, peticion.Headers.Action + "Response", new Respuesta(metodo, resultado, valores));
            }
            catch (TargetInvocationException e)
            {
                // The exception's own text becomes the fault reason. A WCF service host sends that
                // text only for a FaultException or when exception details are included.
                respuesta = Message.CreateMessage(version, new FaultCode("Receiver"), e.InnerException.Message,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        class Respuesta : BodyWriter
        {
            readonly MethodInfo metodo;
            readonly object resultado;
            readonly object[] valores;

            public Respuesta(MethodInfo metodo, object resultado, object[] valores) : base(true)
            {
                this.metodo = metodo;
                this.resultado = resultado;
                this.valores = valores;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escritor.WriteStartElement(metodo.Name + "Response", Espacio);
                if (metodo.ReturnType != typeof(void))
                    Serializador(metodo.ReturnType, metodo.Name + "Result").WriteObject(escritor, resultado);
                foreach (ParameterInfo parametro in metodo.GetParameters())
                {
                    if (parametro.ParameterType.IsByRef)
                        Serializador(parametro.ParameterType, parametro.Name).WriteObject(escritor, valores[parametro.Position]);
                }
                escritor.WriteEndElement();
            }
        }
    }
}
