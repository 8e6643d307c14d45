/*
 * Reads a burial-data web service over HTTP GET with the given user name and password, and returns
 * its XML answers as DataSets. Each public getter passes its method name and name/value pairs to
 * Query. Query appends the parish, downloads and parses an answer once, then hands it out in
 * slices of at most MaxValue rows per table. Asking for the same address again gives the next
 * slice; another address or ClearCurrentSection starts again from the first row. The constructor
 * probes the service once and keeps a WebException message in ErrorViesti instead of throwing.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;



namespace BurialServiceReader
{
    // Innofactorin hautatietopalvelun asiakas
    public class Innofactor
    {
        private string m_srk;
        private string m_url;
        private string m_debugPath;
        private WebClient m_client = new WebClient();

        // Viimeisimmän kyselyn osoite, tulos ja seuraavaksi palautettava rivi
        private string m_currentQuery;
        private DataSet m_currentSection;
        private int m_sectionStart;

        public Innofactor(string srk, string user, string password, string url, string debugPath, int maxRows)
        {
            m_srk = srk;
            m_url = url.TrimEnd('/') + "/";
            m_debugPath = debugPath;
            MaxValue = maxRows;
            m_client.Credentials = new NetworkCredential(user, password);

            // yhteyden ja tunnusten tarkistus
            try
            {
                // The probe fetches the cemetery list, and ClearCurrentSection then forgets it;
                // otherwise a following GetCemetaries would start at row MaxValue instead of row
                // 0.
                GetCemetaries();
                ClearCurrentSection();
            }
            catch (WebException xp)
            {
                // Only a WebException is caught; an empty ErrorViesti means the probe succeeded.
                ErrorViesti = xp.Message;
            }
        }

        public string ErrorViesti { get; private set; } = "";

        public int MaxValue { get; set; }

        // Nollaa edellisen hakutuloksen
        public void ClearCurrentSection() => m_currentQuery = null;

        public DataSet GetCemetaries() => Query("GetCemetaries");

        public DataSet GetCemetarySections(string cemetery) => Query("GetCemetarySections", "Cemetery", cemetery);

        public DataSet GetCemetarySectionRows(string cemetery, string section)
            => Query("GetCemetarySectionRows", "Cemetery", cemetery, "Section", section);

        public DataSet GetGrave(string cemetery, string section, string row, string grave)
            => Query("GetGrave", "Cemetery", cemetery, "Section", section, "Row", row, "Grave", grave);

        public DataSet GetGraveAreaInfo(string cemetery, string section, string row, string grave)
            => Query("GetGraveAreaInfo", "Cemetery", cemetery, "Section", section, "Row", row, "Grave", grave);

        public DataSet GetGraveDeceased(string cemetery, string section, string row, string grave)
            => Query("GetGraveDeceased", "Cemetery", cemetery, "Section", section, "Row", row, "Grave", grave);

        public DataSet GetGraveTreatments(string cemetery, string section, string row, string grave)
            => Query("GetGraveTreatments", "Cemetery", cemetery, "Section", section, "Row", row, "Grave", grave);

        public DataSet GetGraves(string graveId, string cemetery, string section)
            => Query("GetGraves", "GraveId", graveId, "Cemetery", cemetery, "Section", section);

        public DataSet GetDeceased(string graveId, string cemetery, string section)
            => Query("GetDeceased", "GraveId", graveId, "Cemetery", cemetery, "Section", section);

        public DataSet GetTreatments(string graveId, string cemetery, string section)
            => Query("GetTreatments", "GraveId", graveId, "Cemetery", cemetery, "Section", section);

        public DataSet GetDeceasedByDeceasedName(string graveId, string cemetery, string section, string name)
            => Query("GetDeceasedByDeceasedName", "GraveId", graveId, "Cemetery", cemetery, "Section", section, "Name", name);

        public DataSet GetGravesByDeceasedName(string name) => Query("GetGravesByDeceasedName", "Name", name);

        public DataSet GetGravesByContractNumber(int contractNumber)
            => Query("GetGravesByContractNumber", "ContractNumber", contractNumber.ToString());

        public DataSet GetGravesByPossessorName(string possessor) => Query("GetGravesByPossessorName", "Possessor", possessor);

        // GET <url>/<method>?<param>=<arvo>&...&Parish=<srk>, kyselyn seuraavat enintään MaxValue riviä
        private DataSet Query(string method, params string[] param)
        {
            string address = m_url + method + "?";
            // param holds name/value pairs, with each value escaped: Query("GetGrave", "Cemetery",
            // "Keskus", "Section", "A", ...) builds
            // "<url>GetGrave?Cemetery=Keskus&Section=A&...&Parish=<srk>".
            for (int i = 0; i < param.Length; i += 2)
                address += param[i] + "=" + Uri.EscapeDataString(param[i + 1]) + "&";
            address += "Parish=" + Uri.EscapeDataString(m_srk);

            // The comparison covers the whole address, parish included, so changing any argument
            // downloads afresh. A failed download throws before any field changes, leaving the
            // previous query and its position in place.
            if (address != m_currentQuery)
            {
                string xml = m_client.DownloadString(address);
                if (Directory.Exists(m_debugPath))
                    File.AppendAllText(Path.Combine(m_debugPath, "Innofactor.log"), address + "\n" + xml + "\n");

                m_currentSection = new DataSet();
                m_currentSection.ReadXml(new StringReader(xml));
                m_currentQuery = address;
                m_sectionStart = 0;
            }

            // Clone copies the schema without rows, and every table is cut at the same offset.
            // With MaxValue 2 and three rows, successive calls return rows 0–1, then row 2, then
            // empty tables.
            DataSet section = m_currentSection.Clone();
            foreach (DataTable table in m_currentSection.Tables)
                section.Merge(table.Select().Skip(m_sectionStart).Take(MaxValue).ToArray());
            // The offset also grows past the end, so further calls with the same address keep
            // returning empty tables until the query changes or is cleared.
            m_sectionStart += MaxValue;
            return section;
        }
    }
}
