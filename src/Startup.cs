/*
 * Configures the ASP.NET Core app. It registers the MySQL service per request scope and the
 * controllers. It then builds the middleware pipeline of routing, authorization and endpoint
 * mapping, with the developer exception page added only in the Development environment.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using UsageReport.Servisi;

namespace UsageReport
{
    public class Startup
    {
        public IConfiguration Configuration { get; }

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        private IServiceCollection ConfigureLogging(IServiceCollection factory)
        {
            factory.AddLogging(opt => opt.AddConsole());
            return factory;
        }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // The scoped lifetime gives each HTTP request its own MySqlService and so its own
            // connection.
            services.AddScoped<IMysqlService, MySqlService>();
            services.AddControllers();
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }                        

            // UseAuthorization has to sit between UseRouting and UseEndpoints so it can see the
            // endpoint that was selected.
            app.UseRouting();
            app.UseAuthorization();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
            });
        }
    }
}
