/*
 * Holds a publication's descriptive metadata as public fields with no logic. Every field is a
 * string except date, a DateTime, which is why System is imported.
 */
using System;

namespace UEPub
{
    /// <summary>
    /// Holds the metadata for a publication.
    /// </summary>
    public class UEPubMetadata
    {
        public string title;
        public string language;
        public string identifier;
        public string creator;
        public string contributor;
        public string publisher;
        public string subject;
        public string description;
        public DateTime date;
        public string type;
        public string format;
        public string source;
        public string relation;
        public string coverage;
        public string rights;
    }
}
