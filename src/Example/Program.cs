using System;
using LicenseLib;

namespace Example
{
    // пример хост-программы: при запуске загружает и проверяет лицензию из License.xml в рабочей папке
    class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            LicenseOperations.LicenseLoad();
            LicenseOperations.LicenseCheck();
            Console.WriteLine(LicenseOperations.ClientName);
            Console.WriteLine(LicenseOperations.ProgramName);
            Console.WriteLine(LicenseOperations.DateBeg);
            Console.WriteLine(LicenseOperations.DateEnd);
        }
    }
}
