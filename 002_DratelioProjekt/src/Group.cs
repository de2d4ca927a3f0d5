using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Xml.Serialization;

namespace TALTEDEX.Interface
{
    /// <summary>
    /// Enthält eine NameSpace im Device
    /// </summary>
    public class Group
    {
        /// <summary>
        /// Gruppen ID, eindeutig im Device
        /// </summary>
        public UInt16 GroupID;


        /// <summary>
        /// ParameterGruppen ID in die eine Gruppe mit übergeordneten Parameter enthält (0xFFFF=keine Gruppe)
        /// </summary>
        public UInt16 ParentGroupID;

        /// <summary>
        /// Bezeichnung des Namensraumes
        /// </summary>
        public String Name;

        internal Dictionary<UInt16, Parameter> ParaList;

        internal Device Dev;

        /// <summary>
        /// Liste der im Namensraum enthaltenen Parameter.
        /// </summary>
        [XmlIgnore]
        public Dictionary<UInt16, Parameter> Parameters { get { return ParaList; } }

        [XmlIgnore]
        public Device Device { get { return Dev; } }

        /// <summary>
        /// Liste der Namensraum-Details
        /// </summary>
        [XmlIgnore]
        public String Details
        {
            get
            {
                // Needs Dev. The parameterless constructor leaves it null, so this throws until a
                // device is assigned.
                String s = Dev.Description + System.Environment.NewLine;
                s += "[" + GroupID.ToString() + "] " + Name + System.Environment.NewLine;
                s += "contains " + ParaList.Count.ToString() + " Parameters";
                return s;
            }
        }

        private Object TagObject;

        /// <summary>
        /// Zusatzinformationen die gespeichert werden können
        /// </summary>
        [XmlIgnore]
        public Object Tag { get { return TagObject; } set { TagObject = value; } }

        /// <summary>
        /// Aufzurufen im Rahmen des Asynchronen Erfassens der Parameterwerte
        /// </summary>
        public event EventHandler ReadGroupParameterDone;

        /// <summary>
        /// Liest alle Parameter in einem Thread und ruft dabei das
        /// Lesen aller Paramterwerte auf.
        /// </summary>
        public void ReadAllParameterValues(bool show, bool thread)
        {

            // With thread set, the call returns at once and ReadGroupParameterDone is raised later
            // on the new thread. Without it, the event fires before the call returns.
            if (thread)
            {
                Thread t = new Thread(new ParameterizedThreadStart(_ReadGroupParameterJob));
                t.Start(show);
            }
            else
            {
                _ReadGroupParameterJob(show);
            }
        }

        void _ReadGroupParameterJob(object parameter)
        {
            bool show = (bool)parameter;
            TALTEDEX.Interface.Forms.InfoBox ib = new TALTEDEX.Interface.Forms.InfoBox("Reading parameter values", this.Device.Description, string.Empty, string.Empty,TALTEDEX.Interface.Forms.InfoBox.InfoBoxButtons.NONE, TALTEDEX.Interface.Forms.InfoBox.InfoBoxIcons.NORMAL_PROGRESS);
            ib.ProgressMinValue = 0;
            ib.ProgressMaxValue = ParaList.Count;
            
            if (show)
                ib.Show();
            int Value = 0;
            ParameterInfoLesenProgressEventArg Arg = new ParameterInfoLesenProgressEventArg();
            Arg.Maximum = ParaList.Count;
            
            foreach (Parameter p in ParaList.Values)
            {
                // The first failed read stops the loop. The remaining parameters keep their old
                // values, and the done event is still raised without any failure flag.
                if (!p.ReadFromDevice())
                {
                    break;
                }
                if (show)
                {
                    Arg.Value = Value++;
                    if (show)
                    {
                        // After the n-th successful read the bar shows n of ParaList.Count. Update
                        // repaints at once, since this loop never returns to a message loop
                        // between reads.
                        ib.ProgressValue = Value;
                        ib.Update();
                    }
                }
                // Sleep(0) gives the rest of the time slice to other ready threads between device
                // requests.
                Thread.Sleep(0);
            }
            if(show)
            {
                ib.Hide();
            }
            // The box is disposed whether or not it was shown.
            ib.Dispose();
            if (ReadGroupParameterDone != null) ReadGroupParameterDone(this, new EventArgs());
        }

        /// <summary>
        /// Produktiv-Konstruktor
        /// </summary>
        public Group()
        {
            // ParaList and Dev are internal, so XmlSerializer does not write them. A group built
            // here starts with an empty parameter list and no device.
            ParaList = new Dictionary<UInt16, Parameter>();
        }

        /// <summary>
        /// Unproduktiv-Konstruktor (= Fehlerkonstruktor)
        /// </summary>
        public Group(Device dev, UInt16 GroupID, String Name)
        {
            ParaList = new Dictionary<UInt16, Parameter>();
            this.GroupID = GroupID;
            this.Name = Name;
            Dev = dev;
        }
    }
}
