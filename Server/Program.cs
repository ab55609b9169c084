// The start of the server: creates the real classes, registers what the controllers' constructors
// take, loads the system and user data folders, maps the controllers and listens on --urls.
using System.Text;
using AuthenticationLibrary.Jwt;
using AuthenticationLibrary.Session;
using DataModelAndInterfaces.ModelAndInterfaces;
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using EFDataAccessLibrary.Utils;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.ConfigStore;
using Pelmemex.Blackberry.Controllers;
using Pelmemex.Blackberry.Data;
using Pelmemex.Blackberry.Helpers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using PrilaLix.Logger;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

// Folders: the user data folder holds licences, database settings, user panels, templates and
// settings; the system data folder ships with the server. Both are read from the settings
// (Folders:UserData, Folders:SystemData; environment Folders__UserData overrides).
static string UserDataFolder(IConfiguration config)
{
    string folder = config["Folders:UserData"];
    return string.IsNullOrWhiteSpace(folder)
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Blackberry")
        : Path.GetFullPath(folder);
}

static string SystemDataFolder(IConfiguration config, string contentRoot)
{
    string folder = config["Folders:SystemData"];
    if (string.IsNullOrWhiteSpace(folder)) folder = "SystemData";
    if (Path.IsPathRooted(folder)) return folder;
    string besideProgram = Path.Combine(AppContext.BaseDirectory, folder);
    return Directory.Exists(besideProgram) ? besideProgram : Path.Combine(contentRoot, folder);
}

// DTO strings may be left out (nullable reference types off).
services.AddControllers(options => options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true);

// One user session, one study database and one application data set per server.
services.AddSingleton<IUserSession, UserSession>();
services.AddSingleton<IBlackberryDatabase, BlackberryUserDatabase>();
services.AddSingleton<IStudyService>(sp => (BlackberryUserDatabase)sp.GetRequiredService<IBlackberryDatabase>());
services.AddSingleton<IBlackberryAppData, BlackberryApplicationData>();
services.AddSingleton<OLoggerBase>(sp => new OLoggerConfiguration()
    .MinLoggingLevel(OLogLevel.Information)
    .LoggingDirectory(Path.Combine(UserDataFolder(sp.GetRequiredService<IConfiguration>()), "Logs"))
    .Build());

// Licences and database settings live in encrypted files in the user data folder.
services.AddSingleton<IConfigStore<LicenseConfig>>(sp => ConfigEncryptedFileStore<LicenseConfig, LicenseConfigDto>.FromFile(
    Path.Combine(UserDataFolder(sp.GetRequiredService<IConfiguration>()), "Config", "licenses.cfg"),
    new LicenseConfig(), new LicenseConfigMapper()));
services.AddSingleton<IConfigStore<DatabaseConfig>>(sp => ConfigEncryptedFileStore<DatabaseConfig, DbConfigDto>.FromFile(
    Path.Combine(UserDataFolder(sp.GetRequiredService<IConfiguration>()), "Config", "database.cfg"),
    new DatabaseConfig(Path.Combine(AppContext.BaseDirectory, "Tools")), new DbConfigMapper()));

// The database (users, audit, integrity): EFContext sets its connection string itself, and only
// while an active "Data integrity" licence is stored.
services.AddDbContext<EFContext>(options => options.UseNpgsql());
services.AddIdentityCore<P11User>(options =>
    {
        // Length and character types follow the password policy in the database
        // (PasswordRequirementValidator); EFContext sets RequiredUniqueChars from it.
        options.Password.RequireDigit = false;
        options.Password.RequireLowercase = false;
        options.Password.RequireUppercase = false;
        options.Password.RequireNonAlphanumeric = false;
    })
    .AddRoles<IdentityRole>()
    .AddEntityFrameworkStores<EFContext>()
    .AddDefaultTokenProviders();
services.AddDataProtection();

services.AddScoped<AuditRepository>();
services.AddScoped<IntegrityRepository>();
services.AddScoped<ConfigurationRepository>();
services.AddScoped<UserRepositoryFactory>();
services.AddScoped<SigningServiceFactory>();
services.AddScoped<IAuditServiceFactory, AuditServiceFactory>();
services.AddScoped<AuditHelper>();
services.AddScoped<MetaDataFactory>();
services.AddScoped<DataIntegrityActivator>();
services.AddScoped<AuthenticationService>();
services.AddScoped<PasswordRequirementValidatorFactory>();
services.AddScoped<Jwthandler>();

IConfigurationSection jwtSettings = builder.Configuration.GetSection("JWTSettings");
services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtSettings["validIssuer"],
            ValidAudience = jwtSettings["validAudience"],
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtSettings["securityKey"] ?? ""))
        };
    });
services.AddAuthorization();

var app = builder.Build();

// Settings read after Build, so values a test host adds are seen.
IConfiguration settings = app.Configuration;
string userDataFolder = UserDataFolder(settings);
string systemDataFolder = SystemDataFolder(settings, app.Environment.ContentRootPath);
Directory.CreateDirectory(userDataFolder);
DefaultController.UserDataFolder = userDataFolder;
DefaultController.SystemDataFolder = systemDataFolder;
DefaultController.IntegrityPassword = settings["IntegrityPassword"] ?? "";
// The AES key of the study file format (a base64 256-bit key).
PrilaLix.Project.cryptoKey = settings["StudyFileKey"];

// Flags first (panel and mapping loading depend on RnD), then the system folder, then the user folder.
IBlackberryAppData appData = app.Services.GetRequiredService<IBlackberryAppData>();
InitializationOfConfiguration.EnableCustomerSpecialSettings(appData, systemDataFolder, false);
bool octaveEnabled = appData.OctaveEnabled, rndEnabled = appData.RnDEnabled;
InitializationOfConfiguration.EnableCustomerSpecialSettings(appData, userDataFolder, true);
appData.OctaveEnabled |= octaveEnabled;
appData.RnDEnabled |= rndEnabled;
appData.MaxPlatesToShowInHeatmap = settings.GetValue("MaxPlatesToShowInHeatmap", 10);
InitializationOfConfiguration.LoadConfigurationFiles(appData, systemDataFolder, false);
InitializationOfConfiguration.LoadConfigurationFiles(appData, userDataFolder, true);

// The start and each unhandled exception go to the program's log; the exception answers a
// problem with its message.
OLoggerBase logger = app.Services.GetRequiredService<OLoggerBase>();
app.Lifetime.ApplicationStarted.Register(() => logger.Log(OLogLevel.Information, "Server started"));
app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
{
    IExceptionHandlerPathFeature failure = context.Features.Get<IExceptionHandlerPathFeature>();
    logger.Log(OLogLevel.Error, $"Request {failure?.Path} failed", failure?.Error);
    await Results.Problem(detail: failure?.Error?.Message).ExecuteAsync(context);
}));
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }

