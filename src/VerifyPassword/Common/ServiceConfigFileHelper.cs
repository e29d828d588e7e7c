/*
 * Loads Service.config from the given folder when constructed, and later reads the first
 * connection string in it into a builder; XmlDocument.Load throws if the file is missing.
 */
using System.Xml;

namespace DALRITRO.Common
{
    public class ServiceConfigFileHelper
    {
        private XmlDocument _document = new XmlDocument();

        public ServiceConfigFileHelper(string folder)
        {
            _document.Load(System.IO.Path.Combine(folder, "Service.config"));
        }

        public System.Data.SqlClient.SqlConnectionStringBuilder GetConnectionString()
        {
            XmlElement add = (XmlElement)_document.SelectSingleNode("//connectionStrings/add");
            // A file with no add element under connectionStrings gives null rather than an
            // exception.
            if (add == null)
                return null;
            return new System.Data.SqlClient.SqlConnectionStringBuilder(add.GetAttribute("connectionString"));
        }
    }
}
