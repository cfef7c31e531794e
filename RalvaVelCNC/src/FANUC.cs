using System;

namespace RalvaVel.CNC
{
    /// <summary>
    /// FANUC controller reached over Ethernet. It keeps the connection settings that
    /// Runtime.CreateNC hands in; it calls no controller library, so it starts disconnected.
    /// </summary>
    public class FANUC : CNC
    {
        public enum ConnectionType
        {
            Ethernet
        }
        protected ConnectionType _Connection;
        protected string _Ip;
        protected int _Port;
        protected ConnectionType _FocasPort;

        public FANUC(ref ConnectionType connection, ref string ip, ref int port, ref ConnectionType focas_port)
        {
            this._Type = NcType.FANUC;
            this._Connection = connection;
            this._Ip = ip;
            this._Port = port;
            this._FocasPort = focas_port;
        }
    }
}
