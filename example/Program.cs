// The calling program's part: builds EbpOpenLine as a caller does, runs one job, prints its answer.
// Usage: Example.exe "<connection string>" <database> <Job> [job arguments]
using System;
using GalleDor;

/// <summary>
/// Returns 2 when fewer than three arguments are given or the job is unknown, and 0 after any job
/// that returns.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Usage: Example.exe \"<connection string>\" <database> <Job> [job arguments]");
            return 2;
        }
        string cs = args[0], db = args[1], job = args[2];
        // The fourth argument is the job's argument and defaults to empty. The fifth is parsed as
        // the fusion number, defaults to 0, and int.Parse throws if it is not a whole number.
        string arg = args.Length > 3 ? args[3] : "";
        int fusion = args.Length > 4 ? int.Parse(args[4]) : 0;
        // The six-argument form repeats the connection string, provider and database as a second
        // set. It is built only for ConnectionTest with argument "2"; every other job gets the
        // three-argument form.
        EbpOpenLine line = job == "ConnectionTest" && arg == "2"
            ? new EbpOpenLine(cs, "SQL", db, cs, "SQL", db)
            : new EbpOpenLine(cs, "SQL", db);
        // Only Sources and Query write these two through ref. Their values are printed after the
        // switch, and other jobs leave them at "" and 0.
        string info = "";
        int nbLignes = 0;
        switch (job)
        {
            case "ConnectionTest": Console.WriteLine(line.ConnectionTest(arg)); break;
            case "Sources": Console.Write(line.Sources(ref info, ref nbLignes, arg)); break;
            case "Query": Console.Write(line.Query(ref info, ref nbLignes, arg)); break;
            case "NonQuery": Console.WriteLine(line.NonQuery(arg)); break;
            // Prints the three version flags on one line, separated by spaces, without calling the
            // probe methods.
            case "Versions": Console.WriteLine(line.VersionCinq + " " + line.VersionSix + " " + line.VersionSixB); break;
            case "isVersionCinq": Console.WriteLine(line.isVersionCinq()); break;
            case "isVersionSix": Console.WriteLine(line.isVersionSix()); break;
            case "isVersionSixB": Console.WriteLine(line.isVersionSixB()); break;
            case "isVersionCinq_STR": Console.WriteLine(line.isVersionCinq_STR()); break;
            case "CheckReport": Console.WriteLine(line.CheckReport()); break;
            case "CheckModelesImport": Console.Write(line.CheckModelesImport()); break;
            case "InsBE": Console.WriteLine(line.InsBE(arg, fusion)); break;
            case "InsBS": Console.WriteLine(line.InsBS(arg, fusion)); break;
            case "InsINV": Console.WriteLine(line.InsINV(arg)); break;
            case "InsCM": Console.WriteLine(line.InsCM(arg, fusion)); break;
            case "InsBLCM": Console.WriteLine(line.InsBLCM(arg, fusion)); break;
            case "InsBRFCF": Console.WriteLine(line.InsBRFCF(arg, fusion)); break;
            default: Console.Error.WriteLine("Unknown job: " + job); return 2;
        }
        if (job == "Sources" || job == "Query")
        {
            Console.WriteLine("Info=" + info);
            Console.WriteLine("NbLignes=" + nbLignes);
        }
        return 0;
    }
}
