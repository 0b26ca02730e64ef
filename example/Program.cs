/*
 * Prints the interfaces that GetInterfaceList returns as indented DataContract XML on standard
 * output, after turning on log4net's basic console logging.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml;
using log4net.Config;

namespace Ixledor.NAT.Example
{
    internal static class Program
    {
        private static void Main()
        {
            BasicConfigurator.Configure();
            List<Interfaces.InterfaceData> list = Interfaces.GetInterfaceList();
            var serializer = new DataContractSerializer(typeof(List<Interfaces.InterfaceData>));
            using (XmlWriter writer = XmlWriter.Create(Console.Out, new XmlWriterSettings { Indent = true }))
                serializer.WriteObject(writer, list);
            // The XmlWriter writes no newline after the closing element, so this ends the last
            // output line.
            Console.WriteLine();
        }
    }
}
