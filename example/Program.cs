using System;

namespace Example
{
    // Does a COM client's part: creates the component, hands it the nine arguments in order and
    // prints the text it returns, an empty line on success.
    public static class Program
    {
        public static void Main(String[] Args)
        {
            CreateCrystalReport.ICreateCrystalReport Report = new CreateCrystalReport.CreateCrystalReport();
            Console.WriteLine(Report.ExecuteReport(Args[0], Args[1], Args[2], Args[3], Args[4], Args[5], Args[6], Boolean.Parse(Args[7]), Args[8]));
        }
    }
}
