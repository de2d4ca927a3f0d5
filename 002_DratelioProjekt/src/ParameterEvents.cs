using System;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// gibt an welcher Schritt beim Transfer des Parameters in das Gerät fehlschlug
    /// </summary>
    internal class ParameterTransferException : Exception
    {
        public string Text;            //Fehlerkurzbeschreibung
        public Int32 DeviceIndex;                  //Fehlerhaftes Gerät
        public UInt16 ParaID;   //Fehlerhafter Parameter
        public UInt16 SubID;    //Fehlerhaftes Attribut
        /// <summary>
        /// Only Text carries the summary; no message reaches the base constructor, so Message keeps
        /// the default wording.
        /// </summary>
        public ParameterTransferException(Int32 CIndex, UInt16 PID, UInt16 SID)
        {
            DeviceIndex = CIndex;
            ParaID = PID;
            SubID = SID;

            Text = "An error occured while Transfering: DeviceIndex: " + CIndex.ToString() + " ParaID: " + ParaID.ToString() + " SubID: " + SubID.ToString();
        }
    };

    #region EventArgumente

    /// <summary>
    /// Event das die Daten vom gelesenen Parameter  als EIN Datenblock zurück gibt
    /// das ist also der Parameter(alle Daten) der gerade gelesen oder geschrieben wurde
    /// </summary>

    public class ParameterEventArg : EventArgs
    {
        Parameter para;
        /// <summary>
        /// Read-only: the parameter is fixed when the argument is created.
        /// </summary>
        public Parameter Parameter { get { return para; } }
        public ParameterEventArg(Parameter p)
        {
            para = p;
        }
    }
    /// <summary>
    /// Event Argument das den Fortschritt beim Lesen der Parameter beschreibt
    /// </summary>
    public class ParameterInfoLesenProgressEventArg : EventArgs
    {
        public Int32 Value;
        public Int32 Maximum;
        public String Info;
        public Boolean Quit;

        public ParameterInfoLesenProgressEventArg()
        {
            // Info starts empty rather than null, so handlers may read it before any step sets it.
            Info = String.Empty;
        }
    }

    /// <summary>
    /// Event Argument das aufgerufen wird wenn der Parametertransfer abgeschlossen wurde
    /// </summary>
    public class ParameterTransferAbgeschlossenEventArg : EventArgs
    {
        /// <summary>
        /// Carries no data; raising the event is the whole signal.
        /// </summary>
        public ParameterTransferAbgeschlossenEventArg()
        {

        }
    }

    public class DeviceSearchProgress : EventArgs
    {
        public Int32 Value;
        public Int32 Maximum;
        public Byte DeviceAdr;
        /// <summary>
        /// Unlike Info in the progress argument, this field stays null until assigned.
        /// </summary>
        public String DeviceIdentifikation;
    }
    #endregion
}
