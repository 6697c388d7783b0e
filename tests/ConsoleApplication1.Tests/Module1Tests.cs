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
            var dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, @"[
                { 'username': 'myuser', 'password': 'mypass', 'events': [
                    { 'EventID': 7, 'EventName': 'Crit', 'categories': [ { 'CategoryName': 'Cat 3' }, { 'CategoryName': 'Masters' } ], 'entries': [
                        { 'Name': 'Ann', 'RegisteredDaysAgo': 1 }, { 'Name': 'Bob', 'RegisteredDaysAgo': 29 }, { 'Name': 'Cy', 'RegisteredDaysAgo': 40 } ] },
                    { 'EventID': 8, 'EventName': 'Hill', 'categories': [], 'entries': [] } ] },
                { 'username': 'other', 'password': 'mypass', 'events': [ { 'EventID': 9, 'EventName': 'Road', 'categories': [], 'entries': [] } ] } ]");
            var freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}/api/director/";
            freePort.Stop();
            DirectorApi.Start(prefix, dataFile);
            Environment.SetEnvironmentVariable("BIKEREG_ENDPOINT", prefix);
            var output = new StringWriter();
            Console.SetOut(output);

            Module1.Main();

            Assert.Equal(new[] {
                "Events: 7, 8",
                "Categories: Cat 3, Masters",
                "{\"Name\":\"Ann\",\"RegisteredDaysAgo\":1}",
                "{\"Name\":\"Bob\",\"RegisteredDaysAgo\":29}" }, output.ToString().Split(Environment.NewLine).Where(line => line != ""));
        }
    }
}
