// Stand-in for the Innofactor burial information service: Innofactor.exe <url prefix> <data file> <user> <password>
using System;
using System.Collections.Specialized;
using System.Data;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

public class Service
{
    // Kyselyt tauluineen
    private static string[] m_tables = ("GetCemetaries Cemetery GetCemetarySections Section GetCemetarySectionRows Row " +
        "GetGrave Grave GetGraveAreaInfo Area GetGraveDeceased Deceased GetGraveTreatments Treatment GetGraves Grave " +
        "GetDeceased Deceased GetTreatments Treatment GetDeceasedByDeceasedName Deceased GetGravesByDeceasedName Deceased " +
        "GetGravesByContractNumber Grave GetGravesByPossessorName Grave").Split(' ');

    private HttpListener m_listener = new HttpListener();
    private DataSet m_data = new DataSet();
    private string m_login;

    public static void Main(string[] args)
    {
        new Service(args[0], args[1], args[2], args[3]);
        Thread.Sleep(Timeout.Infinite);
    }

    public Service(string prefix, string dataFile, string user, string password)
    {
        m_data.ReadXml(dataFile);
        m_login = user + ":" + password;
        m_listener.Prefixes.Add(prefix);
        m_listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
        m_listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    private void Serve()
    {
        while (true)
        {
            HttpListenerContext context = m_listener.GetContext();
            HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
            string method = context.Request.Url.Segments.Last();
            int index = Array.IndexOf(m_tables, method);

            if (identity.Name + ":" + identity.Password != m_login)
                context.Response.StatusCode = 401;
            else if (index % 2 != 0)
                context.Response.StatusCode = 404;
            else
            {
                // rivit, jotka vastaavat parametreja: tyhjä ei rajaa, % vastaa mitä tahansa, kirjainkoolla ei väliä
                DataTable data = m_data.Tables[m_tables[index + 1]];
                NameValueCollection param = context.Request.QueryString;
                DataRow[] rows = data.Select().Where(row => param.AllKeys.All(key => !data.Columns.Contains(key) || param[key] == "" ||
                    Regex.IsMatch(row[key].ToString(), "^" + Regex.Escape(param[key]).Replace("%", ".*") + "$", RegexOptions.IgnoreCase))).ToArray();
                if (method == "GetGravesByDeceasedName")
                    rows = m_data.Tables["Grave"].Select().Where(grave => rows.Any(row => row["GraveId"].Equals(grave["GraveId"]))).ToArray();

                DataSet answer = new DataSet();
                answer.Merge(rows);
                answer.WriteXml(context.Response.OutputStream);
            }
            context.Response.Close();
        }
    }
}
