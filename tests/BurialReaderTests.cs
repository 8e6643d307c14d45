/*
 * Tests the plug-in end to end. Each test pipes LISP lines through the console host loading
 * GARNOTRO.Burial.dll and compares everything printed against the local HTTP service. Single and
 * double quotes are swapped on the way in and out, so expected text needs no escaping.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using Xunit;

public class BurialReaderTests
{
    private const string Connect = "(vnnp_fmp_connect 'user' 'password' 'http://localhost:18080/')\n";

    /// <summary>
    /// A static constructor runs once before the first test, and the service keeps answering on its
    /// background thread for the rest of the run.
    /// </summary>
    static BurialReaderTests() => new Service("http://localhost:18080/", "hautatiedot.xml", "user", "password");

    // Rivit AutoCADin uudessa istunnossa, viestiruudut suljetaan; ' on "
    private static string Run(string lines)
    {
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(lines.Replace('\'', '"')));
        Console.SetOut(output);
        // A Forms timer ticks only while a message loop runs, which a modal message box supplies.
        // Any box the plug-in opens is therefore closed within about 200 ms instead of blocking
        // Main. ToList copies OpenForms first, because closing a form changes that collection.
        using (Timer timer = new Timer { Interval = 200, Enabled = true })
        {
            timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().ToList().ForEach(form => form.Close());
            Autodesk.AutoCAD.ApplicationServices.Application.Main(new[] { "GARNOTRO.Burial.dll" });
        }
        return output.ToString().Replace('"', '\'');
    }

    [Fact]
    public void ConnectChecksPassword()
    {
        // One line per call: 1 for the right password, nil for the wrong one.
        Assert.Equal("1\nnil\n", Run(Connect + Connect.Replace("password", "wrong")));
    }

    [Theory]
    [InlineData("'GetCemetaries'", "(('Keskus') ('Kirkko'))")]
    [InlineData("'GetCemetarySections' '' ('Keskus') 'Section'", "(('A') ('B'))")]
    [InlineData("'GetCemetarySectionRows' '' ('Keskus' 'A') 'Row'", "(('1') ('2'))")]
    [InlineData("'GetGrave' '' ('Keskus' 'A' '1' '2') 'Possessor,Grave'", "(('Korhonen' '2'))")]
    [InlineData("'GetGraveAreaInfo' '' ('Keskus' 'A' '1' '1') 'Area'", "(('6'))")]
    [InlineData("'GetGraveDeceased' '' ('Keskus' 'A' '1' '1') 'Name'", "(('Aino Virtanen') ('Eino Virtanen'))")]
    [InlineData("'GetGraveTreatments' '' ('Keskus' 'A' '2' '1') 'Treatment'", "(('Kukitus'))")]
    [InlineData("'GetGraves' '' ('keskus' '') 'GraveId'", "(('11') ('12') ('13'))")]
    [InlineData("'GetDeceased' '12' ('' '') 'Name'", "(('Toivo Korhonen'))")]
    [InlineData("'GetTreatments' '11' ('Keskus' 'A') 'Treatment'", "(('Kesähoito'))")]
    [InlineData("'GetDeceasedByDeceasedName' '' ('Keskus' '' 'eino%') 'GraveId'", "(('11'))")]
    [InlineData("'GetGravesByDeceasedName' '' ('%korhonen') 'Possessor'", "(('Korhonen'))")]
    [InlineData("'GetGravesByContractNumber' '' ('53') 'Possessor'", "(('Nieminen'))")]
    [InlineData("'GetGravesByPossessorName' '' ('NIE%') 'GraveId'", "(('13'))")]
    public void QueryAnswersSelectedRows(string args, string rows)
    {
        Assert.Equal("1\n" + rows + "\n", Run(Connect + "(vnnp_fmp_query " + args + ")"));
    }

    [Fact]
    public void QueryHandsResultInSections()
    {
        string query = "(vnnp_fmp_query 'GetGraves' '' 2 ('Keskus' 'A') 'GraveId')\n";
        // With section size 2 and graves 11–13, the calls print 11 and 12, then 13, then nil once
        // the rows run out. vnnp_fmp_resetsection is typed as a command, so it prints nothing, and
        // the next query starts over at 11.
        Assert.Equal("1\n(('11') ('12'))\n(('13'))\nnil\n(('11') ('12'))\n", Run(Connect + query + query + query + "vnnp_fmp_resetsection\n" + query));
    }

    [Fact]
    public void ErrorsEndTheSection()
    {
        string query = "(vnnp_fmp_query 'GetX')\n(vnnp_fmp_query 'GetGravesByContractNumber' '' ('x'))\n(vnnp_fmp_query 'GetGraves' '' ('X'))";
        // Five lines of input, five 1 lines expected: a query before connecting, the connection,
        // an unknown method, a non-numeric contract number and GetGraves with 'X'.
        Assert.Equal("1\n1\n1\n1\n1\n", Run("(vnnp_fmp_query 'GetCemetaries')\n" + Connect + query));
    }
}
