/*
 * Defines the abstract base for a numeric-control backend, whose type is picked from the NcType
 * values. It holds the controller type, machine data, the size and position of an external CNC
 * window, a connection flag and licence fields. Its lifecycle, window and data methods are virtual
 * and do nothing here (or return defaults), so a derived class supplies the behaviour. The
 * machine-data getters throw SettingsPropertyNotFoundException until a derived class sets
 * bStaticDataReaded, because the base class never sets it.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using Microsoft.VisualBasic;

namespace RalvaVel.CNC
{
    public abstract class CNC
    {
        /// <summary>
        /// Guard for every machine-data getter from Matricola to ZoomSpeed; while false, each of
        /// them throws instead of returning zero.
        /// </summary>
        protected bool bStaticDataReaded;
        /// <summary>
        /// Process of the external CNC window; the base class declares it but never assigns or
        /// reads it.
        /// </summary>
        protected Process _CncWindowProcess;
        public enum NcType
        {
            DEMO,
            FANUC,
            OSAI,
            SIEMENS
        }
        /// <summary>
        /// Only a derived class can set this, so the base leaves it at default(NcType), which is
        /// DEMO (value 0).
        /// </summary>
        protected NcType _Type;
        public NcType Type
        {
            get
            {
                return this._Type;
            }
        }
        public enum InfoType
        {
            Descrizione,
            Matricola,
            Teste,
            Magazzini,
            ManineMagazzino
        }
        /// <summary>
        /// Unlike the getters below, Descrizione is not guarded and returns null until a derived
        /// class sets it.
        /// </summary>
        protected string _Descrizione;
        public string Descrizione
        {
            get
            {
                return this._Descrizione;
            }
        }
        protected int _Matricola;
        public int Matricola
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("Matricola not found");
                return this._Matricola;
            }
        }
        protected int _Teste;
        public int Teste
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("Teste not found");
                return this._Teste;
            }
        }
        protected int _Magazzini;
        public int Magazzini
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("Magazzini not found");
                return this._Magazzini;
            }
        }
        /// <summary>
        /// The getter returns the stored array itself, not a copy, so a caller that changes its
        /// elements changes this object's data.
        /// </summary>
        protected int[] _ManineMagazzino;
        public int[] ManineMagazzino
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("ManineMagazzino not found");
                return this._ManineMagazzino;
            }
        }
        protected int _MagazziniConAttrezzaggioAutomatico;
        public int MagazziniConAttrezzaggioAutomatico
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("MagazziniConAttrezzaggioAutomatico not found");
                return this._MagazziniConAttrezzaggioAutomatico;
            }
        }
        protected int _MaxUtensiliGestibili;
        public int MaxUtensiliGestibili
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("MaxUtensiliGestibili not found");
                return this._MaxUtensiliGestibili;
            }
        }
        protected int _MaxIdUtensile;
        public int MaxIdUtensile
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("MaxIdUtensile not found");
                return this._MaxIdUtensile;
            }
        }
        protected int _ZoomSpeed;
        public int ZoomSpeed
        {
            get
            {
                if (!this.bStaticDataReaded)
                    throw new SettingsPropertyNotFoundException("ZoomSpeed not found");
                return this._ZoomSpeed;
            }
        }
        /// <summary>
        /// No default is set in the constructor, so this stays Size.Empty (0×0) until assigned.
        /// </summary>
        protected Size _ScreenSize;
        public Size ScreenSize
        {
            get
            {
                return this._ScreenSize;
            }

            set
            {
                this._ScreenSize = value;
            }
        }
        protected Size _CncWindowSize;
        public Size CncWindowSize
        {
            get
            {
                return this._CncWindowSize;
            }

            set
            {
                this._CncWindowSize = value;
            }
        }
        protected Point _CncWindowPosition;
        public Point CncWindowPosition
        {
            get
            {
                return this._CncWindowPosition;
            }

            set
            {
                this._CncWindowPosition = value;
            }
        }
        /// <summary>
        /// The private setter cannot be used by derived classes, so they change the flag through
        /// _bConnected, as CncException does.
        /// </summary>
        protected bool _bConnected;
        public bool Connected
        {
            get
            {
                return this._bConnected;
            }
            private set
            {
                this._bConnected = value;
            }
        }
        /// <summary>
        /// Default window geometry is the point (0,0) and 800×600 pixels; ScreenSize is left empty.
        /// </summary>
        public CNC()
        {
            this._CncWindowPosition = new Point(0, 0);
            this._CncWindowSize = new Size(800, 600);
        }

        public virtual void Initialize()
        {
        }

        /// <summary>
        /// szStatus is a ref parameter so an override can pass status text back to the caller; the
        /// base method leaves it unchanged.
        /// </summary>
        public virtual void Connect([Optional, DefaultParameterValue("")] ref string szStatus)
        {
        }

        public virtual void Disconnect([Optional, DefaultParameterValue("")] ref string szStatus)
        {
        }

        /// <summary>
        /// Only clears the connection flag, so an override that skips base.CncException keeps
        /// Connected as it was.
        /// </summary>
        public virtual void CncException([Optional, DefaultParameterValue("")] ref string szStatus)
        {
            this._bConnected = false;
        }

        /// <summary>
        /// The base returns TimeSpan.Zero.
        /// </summary>
        public virtual TimeSpan GetDataMaintenance()
        {
            return default(TimeSpan);
        }

        public virtual void GetStaticData()
        {
        }

        /// <summary>
        /// Every window query and action below returns false or does nothing in the base class.
        /// </summary>
        public virtual bool SetCncWindowSize()
        {
            return default(bool);
        }

        public virtual void RunCnc()
        {
        }

        public virtual void CloseCnc()
        {
        }

        public virtual bool FindCncWindow()
        {
            return default(bool);
        }

        public virtual bool CncIsIconic()
        {
            return default(bool);
        }

        public virtual bool CncIsZoomed()
        {
            return default(bool);
        }

        public virtual void MinimizeCnc()
        {
        }

        public virtual void NormalizeCnc()
        {
        }

        public virtual void SetCncFocus()
        {
        }

        public virtual void MoveCnc()
        {
        }

        /// <summary>
        /// Numbering starts at 1, so default(Memo), which is 0, matches no member.
        /// </summary>
        public enum Memo
        {
            MemBool = 1,
            MemByte = 2,
            MemWord = 3,
            MemInt = 4,
            MemDWord = 5,
            MemDInt = 6,
            MemSingle = 7,
            MemDouble = 8
        }
        /// <summary>
        /// Licenza and LicenzaScaduta are virtual, so a derived class can replace the plain field
        /// storage.
        /// </summary>
        protected int _Licenza;
        public virtual int Licenza
        {
            get
            {
                return this._Licenza;
            }

            set
            {
                this._Licenza = value;
            }
        }
        protected bool _LicenzaScaduta;
        public virtual bool LicenzaScaduta
        {
            get
            {
                return this._LicenzaScaduta;
            }

            set
            {
                this._LicenzaScaduta = value;
            }
        }
        /// <summary>
        /// R is false and W is true; because they are const, their values are copied into calling
        /// code when it is compiled.
        /// </summary>
        public const bool R = false;
        public const bool W = true;
    }
}
