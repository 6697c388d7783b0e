using BikeRegStub;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace ConsoleApplication1.Tests
{
    public class Module1Tests
    {
        [Fact]
        public void MainListsThePromotersEventsCategoriesAndRecentEntries()
        {
            // The data expects Cy (40 days ago) and the second promoter's event 9 to be left out,
            // while Bob at 29 days is kept.
            Assert.Equal(new[] {
                "Events: 7, 8",
                "Categories: Cat 3, Masters",
                "{\"Name\":\"Ann\",\"RegisteredDaysAgo\":1}",
                "{\"Name\":\"Bob\",\"RegisteredDaysAgo\":29}" }, RunMain(@"[
                { 'username': 'myuser', 'password': 'mypass', 'events': [
                    { 'EventID': 7, 'EventName': 'Crit', 'categories': [ { 'CategoryName': 'Cat 3' }, { 'CategoryName': 'Masters' } ], 'entries': [
                        { 'Name': 'Ann', 'RegisteredDaysAgo': 1 }, { 'Name': 'Bob', 'RegisteredDaysAgo': 29 }, { 'Name': 'Cy', 'RegisteredDaysAgo': 40 } ] },
                    { 'EventID': 8, 'EventName': 'Hill', 'categories': [], 'entries': [] } ] },
                { 'username': 'other', 'password': 'mypass', 'events': [ { 'EventID': 9, 'EventName': 'Road', 'categories': [], 'entries': [] } ] } ]"));
        }

        [Fact]
        public void MainSaysSoWhenThePromoterHasNoEvents()
        {
            Assert.Equal(new[] { "Events: none" }, RunMain("[ { 'username': 'myuser', 'password': 'mypass', 'events': [] } ]"));
        }

        // Module1 reads its endpoint once, so the tests share one stand-in and rewrite its data file.
        static readonly string dataFile = StartDirectorApi();

        static string StartDirectorApi()
        {
            var dataFile = Path.GetTempFileName();
            // Port 0 makes the OS choose an unused loopback port, which is read back and then
            // released so HttpListener can bind it.
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}/api/director/";
            freePort.Stop();
            DirectorApi.Start(prefix, dataFile);
            Environment.SetEnvironmentVariable("BIKEREG_ENDPOINT", prefix);
            return dataFile;
        }

        static string[] RunMain(string data)
        {
            File.WriteAllText(dataFile, data);
            var output = new StringWriter();
            Console.SetOut(output);

            Module1.Main();

            // Splitting on Environment.NewLine and dropping empty lines keeps the expectations
            // free of trailing newlines and blank lines.
            return output.ToString().Split(Environment.NewLine).Where(line => line != "").ToArray();
        }
    }
}
