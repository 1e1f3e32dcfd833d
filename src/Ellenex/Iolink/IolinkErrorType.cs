/*
 * Plain holder for an error record made of a number, an incident, a name and a description. The
 * constructor sets zero and empty strings, so no property starts as null. The public parameterless
 * constructor and public read-write properties are what XmlSerializer needs.
 */
using System;
using System.Xml.Serialization;

namespace Ellenex.Iolink
{
    public class IolinkErrorType
    {
        private Int32 errorNr;
        private String incident;
        private String name;
        private String description;

        public IolinkErrorType()
        {
            ErrorNr = 0;
            Incident = "";
            Name = "";
            Description = "";
        }

        public Int32 ErrorNr
        {
            get { return errorNr; }
            set { errorNr = value; }
        }
        public String Incident 
        {
            get { return incident; }
            set { incident = value; }
        }
        public String Name 
        {
            get { return name; }
            set { name = value; }
        }
        public String Description
        {
            get { return description; }
            set { description = value; }
        }
    }
}
