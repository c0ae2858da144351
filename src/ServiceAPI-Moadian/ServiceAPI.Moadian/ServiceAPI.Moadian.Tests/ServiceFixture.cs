using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using ServiceAPI.Moadian.Helpers;
using Xunit;

namespace ServiceAPI.Moadian.Tests
{
    // Starts the SQL Server stand-in on a free loopback port with schema.sql and rows.sql, writes a PKCS#8 key,
    // configures overal_setting 367-369 and starts the service's own Program against that database.
    public class ServiceFixture : IDisposable
    {
        public const string MemoryId = "A1B2C3";
        private readonly WebApplicationFactory<Program> factory;
        private readonly HttpClient client;

        public ServiceFixture()
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var scripts = new[] { "--port", port.ToString(), Path.Combine(AppContext.BaseDirectory, "schema.sql"), Path.Combine(AppContext.BaseDirectory, "rows.sql") };
            // Main never returns once it listens, so it runs on a background thread that does not
            // keep the test process alive.
            new Thread(() => SqlServer.Program.Main(scripts)) { IsBackground = true }.Start();
            for (int tries = 0; !CanConnect(port); tries++)
            {
                Assert.True(tries < 300, "the SQL Server stand-in did not start");
                Thread.Sleep(100);
            }

            KeyPath = Path.Combine(Directory.CreateTempSubdirectory().FullName, "privatekey.txt");
            File.WriteAllText(KeyPath, RSA.Create(2048).ExportPkcs8PrivateKeyPem());

            string connectionString = $"Server=127.0.0.1,{port};Database=Moadian;User ID=sa;Password=sa;Encrypt=False";
            factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseSetting("ConnectionStrings:DefaultConnection", connectionString));
            client = factory.CreateClient();
            Setting(367, MemoryId);
            Setting(368, "10101010101");
            Setting(369, KeyPath);
            // Lazy holds the return back until a test first asks for it, then posts it only once.
            Return = new Lazy<Task<(bool, string)>>(() => Post("SendBargashtiToSM", new { Shfacfo = 3, StatusFactor = 4, TaxID = "A1B2C3050C2000000001A0", ShSanadBargashti = 7, Naghd = true, UserID = 1 }));
        }

        public string KeyPath { get; }

        // The return of invoice 3, sent once for the tests that need it.
        public Lazy<Task<(bool, string)>> Return { get; }

        public void Setting(int id, string dis, int value = 1)
        {
            ToolBox.RunTaskExecuteNonQuery($"update overal_setting set dis = '{dis}', [value] = {value} where id = {id}");
        }

        public async Task<dynamic> Row(string query)
        {
            // Single throws unless the query gives exactly one row.
            return (await ToolBox.RunTask<dynamic>(query)).Single();
        }

        public async Task<(bool, string)> Post(string route, object invoice)
        {
            var response = await client.PostAsJsonAsync("api/SendInvoiceToSM/" + route, invoice);
            // A refused invoice still comes back with a success status and a false key, so only a
            // failing HTTP status ends the test here.
            response.EnsureSuccessStatusCode();
            // The answer has a single entry: the key "True" means success, any other key means
            // failure, and the value is the message.
            var answer = (await response.Content.ReadFromJsonAsync<Dictionary<string, string>>()).Single();
            return (answer.Key == "True", answer.Value);
        }

        public void Dispose()
        {
            client.Dispose();
            factory.Dispose();
            // Removes the temporary directory that the constructor made for the key.
            Directory.Delete(Path.GetDirectoryName(KeyPath), true);
        }

        private static bool CanConnect(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
