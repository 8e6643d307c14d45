/*
 * Turns one DataSet table into a ResultBuffer that AutoLISP reads as a list of lists, with one
 * list per row and each value as text.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;

using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;



namespace GARNOTRO.Base
{
    public class VID
    {
        // Taulun rivit LISP-listoina; colsDef[0] nimeää sarakkeet järjestyksessä, null antaa kaikki
        public object dataSetToList(DataSet dataSet, int tableIndex, List<string[]> colsDef)
        {
            ResultBuffer rb = new ResultBuffer();

            foreach (DataRow row in dataSet.Tables[tableIndex].Rows)
            {
                rb.Add(new TypedValue((int)LispDataType.ListBegin));
                // With colsDef, each row gives only the columns named in colsDef[0], in that
                // order, so {"Possessor", "Grave"} gives ("Korhonen" "2"); an unknown name throws
                // from the DataRow indexer.
                foreach (object value in colsDef == null ? row.ItemArray : colsDef[0].Select(column => row[column]))
                    rb.Add(new TypedValue((int)LispDataType.Text, value.ToString()));
                rb.Add(new TypedValue((int)LispDataType.ListEnd));
            }

            return rb;
        }
    }
}
