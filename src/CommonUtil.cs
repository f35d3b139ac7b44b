using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

public class CommonUtil
{
    /// <summary>
    /// For logs: the type name and each public property's value, one level deep.
    /// </summary>
    public static string GetObjectPropertyValueToString(object obj)
    {
        if (obj == null)
        {
            return "null";
        }
        StringBuilder sb = new StringBuilder();
        sb.Append("[" + obj.GetType().Name + "]{");
        foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetIndexParameters().Length == 0)
            {
                sb.Append(" " + property.Name + " = " + property.GetValue(obj, null) + ";");
            }
        }
        sb.Append(" }");
        return sb.ToString();
    }

    /// <summary>
    /// The addresses of an IP literal or a DNS name; empty when the name does not resolve.
    /// </summary>
    public static IPAddress[] GetHostAddresses(string domain)
    {
        IPAddress address;
        if (IPAddress.TryParse(domain, out address))
        {
            return new IPAddress[] { address };
        }
        try
        {
            return Dns.GetHostAddresses(domain);
        }
        catch (SocketException)
        {
            return new IPAddress[0];
        }
    }
}
