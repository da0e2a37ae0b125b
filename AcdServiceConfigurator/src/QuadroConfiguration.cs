using System;
using System.Windows.Forms;



namespace AcdServiceConfigurator
{
    /// <summary>
    ///  indicates the datatypes entered on the window form
    /// </summary>
    internal enum InputType
    {
        InputType_Host,
        InputType_Number
    };

    public class QuadroConfiguration
    {
        public readonly string Id;

        public string IpAddress { get; set; }
        public Int32 Port { get; set; }
        public string DbServer { get; set; }
        public Int32 DbPort { get; set; }
        public string DbUser { get; set; }
        public string DbPassword { get; set; }
        public string CurrentStatus { get; set; }

        /// <summary>
        /// Creates a new quadro configuration instance where ID is a new Guid 'ID'
        /// </summary>
        public QuadroConfiguration()
            : this(System.Guid.NewGuid().ToString())
        {
            // Only this constructor sets an empty status. An instance built from a given id keeps
            // CurrentStatus null until it is assigned.
            this.CurrentStatus = "";
        }

        /// <summary>
        /// Create a new configuration instance with the given Id.
        /// </summary>
        /// <param name="id">the incoming Id</param>
        public QuadroConfiguration(string id)
        {
            // Id is readonly, so it is fixed here for the object's lifetime. A null or repeated id
            // is stored as given.
            this.Id = id;
        }

        public override string ToString()
        {
            // Shows only the call-distribution endpoint. UIString adds the database pair.
            return string.Format("ACD ({0} : {1})", this.IpAddress, this.Port);
        }

        public string UIString
        {
            get
            {
                // Unset strings print blank and unset ports print as 0.
                return string.Format("ACD ({0} : {1}) -> Database ({2} : {3})", this.IpAddress, this.Port, this.DbServer, this.DbPort);
            }
        }
    }
}
