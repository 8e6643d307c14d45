/*
 * Connects AutoCAD's Lisp side to a burial-data web service, runs named queries against it and
 * returns the results to Lisp as lists. BurialConnect has to succeed first: it builds the service
 * object and sets the connected flag, and BurialQuery and ResetCurrentSection check that flag
 * before they use the object. BurialQuery reads its arguments from the ResultBuffer in a fixed
 * order and picks a service method by the query name. The DataSet it gets back goes to the VID
 * helper with index 0 and an optional column filter. Errors are shown in a message box; Lisp then
 * gets nil from connect, or integer 1 from query.
 */
using System;
using System.Collections.Generic;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using System.Windows.Forms;

using GARNOTRO.Base;
using System.Data;



namespace GARNOTRO.Burial
{
    /// <summary>
    /// The service object and the connected flag stay on the instance between Lisp calls. That is
    /// how a connect made in one call serves the queries made in later calls.
    /// </summary>
    public class BurialReader
    {

        // vid, used to pass variables between autocad and external c++/clr dll
        private GARNOTRO.Base.VID m_vid = new GARNOTRO.Base.VID();

        // Käyttäjätunnus
        private string m_user = "";

        // Salasana
        private string m_password = "";

        // Palvelun osoite
        private string m_url = "";

        // Mahdolliset haettavat hautausmaa-alueet
        private string m_srk = "%";

        // Virheviestiruudun otsikko
        private string m_errorCaption = "Virhe palveluyhteydessä.";

        // Kehitysajojen apu, tallenetaan lähetetyt parametrit ja palautettu xml
        string m_debugPath = "";

        // Maksimi tulosrivimäärä, yhdessä palauksessa
        int m_maxRows = 10000;

        // Yhteys muodostettu
        bool m_isConnected = false;

        // Tietopalvelun rajapinta
        private BurialServiceReader.Innofactor m_service;



        /// <summary>
        /// Nollaa edellisen hakutuloksen
        /// </summary>
        [CommandMethod("vnnp_fmp_resetsection", CommandFlags.Session)]
        public void ResetCurrentSection()
        {
            // m_service stays null until a connect succeeds, so this guard keeps the call below
            // from dereferencing null.
            if (!m_isConnected)
            {
                MessageBox.Show("Ei yhteyttä palveluun.", m_errorCaption);
                return;
            }

            m_service.ClearCurrentSection(); 
        }


        /// <summary>
        /// Luo yhteys hautatietopalveluun.
        /// </summary>
        [LispFunction("vnnp_fmp_connect")]
        public object BurialConnect(ResultBuffer rb)
        {
            // Every failure path returns this nil value, so the Lisp caller only sees nil,
            // whatever the cause.
            TypedValue errorResult = new TypedValue((int)LispDataType.Nil);

            if (rb == null)
                return errorResult;

            ResultBufferEnumerator iter = rb.GetEnumerator();

            if (!iter.MoveNext())
                return errorResult;

            // login
            TypedValue item = iter.Current;
            // The arguments must be three strings in order: user, password, address. A missing or
            // non-text argument returns nil before anything is stored for it. Extra arguments are
            // ignored.
            if (item.TypeCode != (int)LispDataType.Text)
                return errorResult;
            m_user = item.Value.ToString();

            // salasana
            if (!iter.MoveNext())
                return errorResult;
            item = iter.Current;
            if (item.TypeCode != (int)LispDataType.Text)
                return errorResult;
            m_password = item.Value.ToString();

            // osoite
            if (!iter.MoveNext())
                return errorResult;
            item = iter.Current;
            if (item.TypeCode != (int)LispDataType.Text)
                return errorResult;
            m_url = item.Value.ToString();


            // debug säilytys
            m_debugPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\Cyvovo\\Novapoint";  

            try
            {
                // m_srk is "%" and m_maxRows is 10000 here, because nothing in this class changes
                // either one before the connect.
                m_service = new BurialServiceReader.Innofactor(m_srk, m_user, m_password, m_url, m_debugPath, m_maxRows);

                // The constructor reports a failed login through ErrorViesti rather than by
                // throwing. An empty string counts as success.
                if (m_service.ErrorViesti == "")  
                {
                    m_isConnected = true;

                    // Returns integer 1 to Lisp on success, where the failure paths return nil.
                    return 1;
                }
                else
                {
                    MessageBox.Show("Ei yhteyttä hautatietopalveluun :\n" + m_service.ErrorViesti, m_errorCaption);

                    return errorResult;
                }
            }
            catch (Exception xp)
            {
                MessageBox.Show(xp.Message, m_errorCaption);

                return errorResult;
            }
        }

        /// <summary>
        /// Tietojen haku.
        /// </summary>
        [LispFunction("vnnp_fmp_query")]
        public object BurialQuery(ResultBuffer rb)
        {
            TypedValue errorResult = new TypedValue((int)LispDataType.Nil);
            // Integer 1 is returned on every failure and early exit of the query. A Lisp caller
            // gets the same value as the end-of-section marker and cannot tell the two apart.
            TypedValue endOfSection = new TypedValue((int)LispDataType.Int16, 1);

            if (!m_isConnected)
            {
                MessageBox.Show("Ei yhteyttä palveluun.", m_errorCaption);

                return endOfSection;
            }

            if (rb == null)
                return endOfSection;

            ResultBufferEnumerator iter = rb.GetEnumerator();

            if (!iter.MoveNext())
                return endOfSection;

            //
            // pakolliset parametrit

            // kyselyn nimi
            TypedValue item = iter.Current;
            if (item.TypeCode != (int)LispDataType.Text)
                return endOfSection;
            // The first argument is required and must be text. It is the query name that the
            // branch below compares against exact strings.
            string queryType = item.Value.ToString();


            //
            // valinaisia parametreja

            // maksimi tulosrivimäärä
            int serviceMaxRow = m_service.MaxValue;

            // hautaan tms. liittyvä id, jos annettu
            string graveId = "";
            
            // muut palvelukyselyn parametrit
            List<string> queryParam = new List<string>();
            
            // suodatin
            string[] filter = null;

            // The optional second argument is a text id. GetGraves, GetDeceasedByDeceasedName,
            // GetTreatments and GetDeceased pass it to the service.
            if (iter.MoveNext())
            {
                item = iter.Current;
                if (item.TypeCode != (int)LispDataType.Text)
                    return endOfSection;
                graveId = item.Value.ToString();
            }

            // The third argument can be an Int16 row limit, followed by the parameter list, or the
            // list can start here. Example: ("GetGraves" "12" 500 ("A" "B") "NAME,ROW") sets
            // MaxValue to 500, makes queryParam [A, B] and makes filter [NAME, ROW].
            if (iter.MoveNext())
            {
                item = iter.Current;
                if (item.TypeCode == (int)LispDataType.Int16)
                {
                    m_service.MaxValue = Int32.Parse(item.Value.ToString());
                }
                else if (item.TypeCode != (int)LispDataType.ListBegin)
                    return endOfSection;

                // Nested ListBegin markers are skipped, so inner texts are added to the same flat
                // list. The first ListEnd stops the loop.
                while (iter.MoveNext() && iter.Current.TypeCode != (int)LispDataType.ListEnd)
                {
                    item = iter.Current;
                    if (item.TypeCode == (int)LispDataType.Text)
                        queryParam.Add(item.Value.ToString());
                    else if (item.TypeCode != (int)LispDataType.ListBegin)
                        return endOfSection;
                }
                
                // The filter is split on commas only and is not trimmed, so "A, B" gives "A" and "
                // B".
                if (iter.MoveNext() && iter.Current.TypeCode == (int)LispDataType.Text)
                    filter = iter.Current.Value.ToString().Split(',');
            }


            try
            {
                DataSet dataSet = new DataSet();
                

                // Each branch reads fixed queryParam indexes. With too few parameters the indexer
                // throws, and the catch below shows the error and returns 1.
                if (queryType == "GetGrave")
                {
                    dataSet = m_service.GetGrave(queryParam[0], queryParam[1], queryParam[2], queryParam[3]);
                }
                else if (queryType == "GetGraveTreatments")
                {
                    dataSet = m_service.GetGraveTreatments(queryParam[0], queryParam[1], queryParam[2], queryParam[3]);
                }
                else if (queryType == "GetGraveDeceased")
                {
                    dataSet = m_service.GetGraveDeceased(queryParam[0], queryParam[1], queryParam[2], queryParam[3]);
                }
                else if (queryType == "GetCemetarySections")
                {
                    dataSet = m_service.GetCemetarySections(queryParam[0]);
                }
                else if (queryType == "GetGravesByDeceasedName")
                {
                    dataSet = m_service.GetGravesByDeceasedName(queryParam[0]);
                }
                else if (queryType == "GetGravesByContractNumber")
                {
                    int contractNumber;
                    
                    // A contract number that is not an integer is stopped here with its own
                    // message, before the service is called.
                    if (Int32.TryParse(queryParam[0], out contractNumber))
                    {
                        dataSet = m_service.GetGravesByContractNumber(contractNumber);
                    }
                    else
                    {
                        MessageBox.Show("Virheellinen sopimusnumero.", m_errorCaption);

                        return endOfSection;
                    }
                }
                else if (queryType == "GetGraves")
                {
                    dataSet = m_service.GetGraves(graveId, queryParam[0], queryParam[1]);
                }
                else if (queryType == "GetCemetarySectionRows")
                {
                    dataSet = m_service.GetCemetarySectionRows(queryParam[0], queryParam[1]);
                }
                else if (queryType == "GetGraveAreaInfo")
                {
                    dataSet = m_service.GetGraveAreaInfo(queryParam[0], queryParam[1], queryParam[2], queryParam[3]);
                }
                else if (queryType == "GetCemetaries")
                {
                    dataSet = m_service.GetCemetaries();
                }
                else if (queryType == "GetGravesByPossessorName")
                {
                    dataSet = m_service.GetGravesByPossessorName(queryParam[0]);
                }
                else if (queryType == "GetDeceasedByDeceasedName")
                {
                    dataSet = m_service.GetDeceasedByDeceasedName(graveId, queryParam[0], queryParam[1], queryParam[2]);
                }
                else if (queryType == "GetTreatments")
                {
                    dataSet = m_service.GetTreatments(graveId, queryParam[0], queryParam[1]);
                }
                else if (queryType == "GetDeceased")
                {
                    dataSet = m_service.GetDeceased(graveId, queryParam[0], queryParam[1]);
                }
                else
                {
                    MessageBox.Show("Tunnistamaton kysely.", m_errorCaption);

                    return endOfSection;
                }


                // An empty result, with no DataSet or no tables, is shown as a message and
                // returned as 1, the same as an error.
                if (dataSet == null || dataSet.Tables.Count == 0)
                {
                    MessageBox.Show("Tietoja ei saatu.", m_errorCaption);

                    return endOfSection;
                }


                // The filter array goes in as the single element of colsDef. colsDef stays null
                // when no filter string was given.
                List<string[]> colsDef = null;
                if (filter != null)
                {
                    colsDef = new List<string[]>();
                    colsDef.Add(filter);
                }
                

                return m_vid.dataSetToList(dataSet, 0, colsDef);
            }
            catch (Exception xp)
            {
                // The message shows the full ToString output, stack trace included, where connect
                // shows only Message.
                MessageBox.Show(xp.ToString(), m_errorCaption);

                return endOfSection;
            }
            finally
            {
                // Puts back the limit saved before argument parsing whenever control leaves the
                // try block, so a per-call Int16 limit does not carry over to the next query.
                m_service.MaxValue = serviceMaxRow;
            }
        }

    }
}
