/*
 * Plain settable record for one known device; the address book's XmlSerializer writes and reads it
 * through its list.
 */
using System;
using TALTEDEX.Interface;

namespace Entangled
{
    public class EntangledAdressBookEntry
    {
        public DateTime LastConnect { get; set; }
        public string DevGuid { get; set; }
        public string Identification { get; set; }
        public string SerialNumber { get; set; }
        public string DevName { get; set; }

    }
}
