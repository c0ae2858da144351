/*
 * Starts the web host with controller routing and stores the DefaultConnection string in ToolBox
 * before any request can be served.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ServiceAPI.Moadian.Helpers;

namespace ServiceAPI.Moadian
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Services.AddControllers();

            var app = builder.Build();
            // Set after Build, when configuration exists, and before Run, which blocks until
            // shutdown; a missing entry leaves it null.
            ToolBox.ConnectionString = app.Configuration.GetConnectionString("DefaultConnection");
            app.MapControllers();
            app.Run();
        }
    }
}
