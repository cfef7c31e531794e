/*
 * Builds one FANUC controller over Ethernet for a given IP address and publishes it through the
 * static NC field. Port and connection values are fixed strings parsed at call time.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;

namespace RalvaVel.CNC
{
    public class Runtime
    {
        /// <summary>
        /// Shared by all callers; it stays null until CreateNC completes.
        /// </summary>
        public static CNC NC;

        public Runtime()
        {
            
        }

        public static void CreateNC(string ipFanucTgt)
        {
            CNC cnc = null;
            try
            {
                    string szCncIp = ipFanucTgt;
                    string szCncPort = "8193";
                    string szFanucFocasPort = "0";

                    FANUC.ConnectionType iConn = FANUC.ConnectionType.Ethernet;
                    int iCncPort = Conversions.ToInteger(szCncPort);
                    // The text "0" is parsed and cast to a ConnectionType member, which is passed
                    // alongside iConn.
                    FANUC.ConnectionType iFanucPort = (FANUC.ConnectionType)Conversions.ToInteger(szFanucFocasPort);

                    cnc = new FANUC(ref iConn, ref szCncIp, ref iCncPort, ref iFanucPort);

                // Assigned only after the constructor returns, so if construction throws, NC keeps
                // its previous value.
                NC = cnc;

             }
            catch (Exception)
            {
                
            }

        }

    }
}
