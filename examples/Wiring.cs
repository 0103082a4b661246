/*
 * Registers everything the Application layer resolves: the PostgreSQL DataContext, Identity for
 * AppUser, option sections, the environment and accessor implementations, mail, a background
 * queue, token and Moodle services, MediatR handlers and AutoMapper profiles. It also sets the
 * static AppSettings.Current, so each call has a process-wide effect beyond the returned
 * collection.
 */
using System;
using System.IO;
using Application;
using Application.Core;
using Application.ExternalServices;
using Application.Interfaces;
using Application.Services;
using Application.Settings;
using Domain;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Persistence;

namespace Example
{
    /// <summary>
    /// What the caller of the Application layer hands in, wired once: the tests use it too.
    /// </summary>
    public static class Wiring
    {
        public static IServiceCollection AddBackend(IServiceCollection services, IConfiguration configuration)
        {
            // The ContentRoot setting wins; without it, files and mail go under the application's
            // base directory.
            var contentRoot = configuration["ContentRoot"] ?? AppContext.BaseDirectory;
            // Static and replaced on every call; a missing AppSettings section makes Get return
            // null.
            AppSettings.Current = configuration.GetSection("AppSettings").Get<AppSettings>();

            services.AddSingleton(configuration);
            services.AddLogging();
            services.AddDbContext<DataContext>(options => options.UseNpgsql(configuration.GetConnectionString("DefaultConnection")));
            services.AddIdentityCore<AppUser>(options =>
            {
                // The import code opens accounts with one fixed password of capitals and symbols.
                options.Password.RequireDigit = false;
                options.Password.RequireLowercase = false;
            }).AddEntityFrameworkStores<DataContext>();

            services.Configure<AppConfiguration>(configuration.GetSection("AppConfiguration"));
            services.Configure<DocsSettings>(configuration.GetSection("DocsSettings"));
            // One ExampleEnvironment instance serves both registrations, so resolving
            // IWebHostEnvironment returns the same object.
            services.AddSingleton(new ExampleEnvironment(contentRoot));
            services.AddSingleton<IWebHostEnvironment>(sp => sp.GetRequiredService<ExampleEnvironment>());
            // Same pattern: the host resolves UserAccessor to set UserName, and every
            // IUserAccessor consumer sees that instance.
            services.AddSingleton<UserAccessor>();
            services.AddSingleton<IUserAccessor>(sp => sp.GetRequiredService<UserAccessor>());
            // Built here with the content root, so it and WebRootPath both point at the same
            // staticfiles folder.
            services.AddSingleton<IFotoAccessor>(new FotoAccessor(contentRoot));
            services.AddSingleton<IMailService>(new MailService(configuration.GetSection("Mail"), contentRoot));
            // Capacity comes from BackgroundQueueCapacity and defaults to 100.
            services.AddSingleton<IBackgroundTaskQueue>(new BackgroundTaskQueue(configuration.GetValue("BackgroundQueueCapacity", 100)));
            services.AddScoped<TokenService>();
            services.AddHttpClient<Moodle>();
            // Handlers are picked up from the assembly that declares Result<>.
            services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Result<>).Assembly));
            services.AddAutoMapper(typeof(MappingProfiles).Assembly);
            return services;
        }
    }

    /// <summary>
    /// The host's environment: only the content root, which holds Mailing/ and staticfiles/.
    /// </summary>
    public class ExampleEnvironment : IWebHostEnvironment
    {
        public ExampleEnvironment(string contentRoot)
        {
            // WebRootPath matches FotoAccessor's staticfiles folder; both file providers are
            // NullFileProvider, so reads through them find no files.
            ContentRootPath = contentRoot;
            WebRootPath = Path.Combine(contentRoot, "staticfiles");
            ContentRootFileProvider = new NullFileProvider();
            WebRootFileProvider = new NullFileProvider();
        }

        public string ApplicationName { get; set; } = "Example";
        public string EnvironmentName { get; set; } = "Development";
        public string ContentRootPath { get; set; }
        public IFileProvider ContentRootFileProvider { get; set; }
        public string WebRootPath { get; set; }
        public IFileProvider WebRootFileProvider { get; set; }
    }
}
