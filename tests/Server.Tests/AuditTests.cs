/*
 * Tests integrity activation, the audit trail and MetaVerify validation, partly over HTTP against
 * the program that ProgramFactory runs and partly through IntegrityController and AuditController
 * built by hand over a fresh PostgreSQL database from DatabaseFixture. The constructor replaces
 * LorlemexCSVValidator's static maker public key with the Base58 public key of a random key made
 * for this instance, and Dispose writes the saved value back. Approval signs the SHA-256 of the
 * customer public key with a maker key, and Request wraps that signature and a key into an
 * activation request. Every export check submits CSV text to api/metaverify/Submit and compares
 * the report string it returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using P11UtilsLibrary;
using P11UtilsLibrary.BaseEncoding;
using P11UtilsLibrary.EllipticCurve;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Controllers;
using Pelmemex.Blackberry.Interfaces;
using Pelmemex.Blackberry.Services;
using PrilaLix;
using PrilaLix.Logger;
using Xunit;

namespace Server.Tests;

/// <summary>
/// Audit trail, data integrity and meta-verify. Each test swaps the trusted maker key (a settable
/// static) for a key of its own and puts it back afterwards.
/// </summary>
public class AuditTests : IClassFixture<ProgramFactory>, IDisposable
{
    /// <summary>
    /// Description of the audit entry written by the last test; the tamper checks replace exactly
    /// this text, both in the exported CSV and in the database row.
    /// </summary>
    private const string Written = "written by the audit test";
    /// <summary>
    /// Whole report strings that Submit returns for a valid audit export or metadata export; tests
    /// compare for equality, so any other wording counts as a failure.
    /// </summary>
    private const string AuditValid = "Audit export Data validated successfully";
    private const string MetaValid = "MetaData export Data validated successfully";

    private readonly ProgramFactory _program;
    /// <summary>
    /// Read by the field initializer before the constructor body overwrites the static, so Dispose
    /// can restore the value that was there before this test.
    /// </summary>
    private readonly string _trustedKey = LorlemexCSVValidator.trustedLorlemexPulicKey;
    /// <summary>
    /// A new random secp256k1 key per instance; its public key becomes the validator's maker key,
    /// and Approval(_maker) is the only approval that activation and export checks accept in these
    /// tests.
    /// </summary>
    private readonly PrivateKey _maker = new("secp256k1");
    /// <summary>
    /// Key being activated: its public key is what the maker signs, and after activation it is
    /// reported as VerifyingPublicKey.
    /// </summary>
    private readonly PrivateKey _customer = new("secp256k1");
    /// <summary>
    /// One session object handed to every authentication, activation, signing and audit service
    /// that the helpers build.
    /// </summary>
    private readonly UserSession _session = new();

    public AuditTests(ProgramFactory program)
    {
        _program = program;
        LorlemexCSVValidator.trustedLorlemexPulicKey = _maker.GetPublicKey().ToBase58();
    }

    public void Dispose() => LorlemexCSVValidator.trustedLorlemexPulicKey = _trustedKey;

    /// <summary>
    /// Hashes the customer public key bytes with SHA-256 and signs the hash with the given key;
    /// passing any key other than _maker gives an approval that is rejected.
    /// </summary>
    private string Approval(PrivateKey maker) => Ecdsa.SignHash(SHA256.HashData(_customer.GetPublicKey().ToBytes()), maker).ToBase58();

    /// <summary>
    /// Fills all four fields; the tests leave one empty, or post only IntegrityKey, to get the "All
    /// fields must be set" 400 answer.
    /// </summary>
    private IntegrityUtils.IntegrityActivationRequestDto Request(string key, string signature) => new()
    {
        IntegrityKey = key, OlinkApprovalSignature = signature, SignatureDate = "2026-12-13T10:00:00+01:00", OrganizationName = "Test org",
    };

    /// <summary>
    /// Fails the test unless the action returned an OkObjectResult whose value is exactly of type
    /// T, then returns that value.
    /// </summary>
    private static T Value<T>(IActionResult result) => Assert.IsType<T>(Assert.IsType<OkObjectResult>(result).Value);

    /// <summary>MetaVerify Submit on the running program (without a licence: the static validators).</summary>
    private async Task<string> Submit(string data)
    {
        // Posts { Data } as JSON; a non-success status throws in EnsureSuccessStatusCode, so every
        // report, errors included, arrives in the Data field of a 200 response.
        var response = await _program.ClientFor("audit-tests").PostAsJsonAsync("api/metaverify/Submit", new { Data = data });
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<MetaVerifyController.SubmitData>())!.Data!;
    }

    /// <summary>
    /// Builds a new context on the given database on each call, so a later call reads what an
    /// earlier controller stored instead of state held in one context.
    /// </summary>
    private IntegrityController IntegrityController(string db)
    {
        var context = DatabaseFixture.Context(db);
        return new IntegrityController(new SigningServiceFactory(context), new AuthenticationService(new UserRepositoryFactory(context), null, _session),
            new DataIntegrityActivator(new AuditRepository(context), context, _session));
    }

    /// <summary>
    /// Database, app data and logger come from the running program's services, while the repository
    /// and audit service work on a new context over the test database.
    /// </summary>
    private AuditController AuditController(string db)
    {
        var context = DatabaseFixture.Context(db);
        var repository = new AuditRepository(context);
        return new AuditController(_program.Services.GetRequiredService<IBlackberryDatabase>(), _program.Services.GetRequiredService<IBlackberryAppData>(),
            _program.Services.GetRequiredService<OLoggerBase>(), repository, new AuditServiceFactory(repository, context, new SigningServiceFactory(context), _session));
    }

    [Fact]
    public async Task WithoutLicenceSelfTestRunsAndIntegrityIsNotActive()
    {
        // Empty data runs the self-test; its report must contain the signature line and no
        // "Invalid" or "failed".
        var report = await Submit("");
        Assert.Contains("Electornic signature valid", report);
        Assert.DoesNotContain("Invalid", report);
        Assert.DoesNotContain("failed", report);
        // Text that is neither kind of export yields this exact error string.
        Assert.Equal("Error: CSV file not supported.", await Submit("a;b\r\nc;d"));

        // Without a licence the program's database is not in use: the status is unapproved with no
        // verifying key, and neither superadmin state is reported.
        var client = _program.ClientFor("audit-tests");
        var status = await client.GetFromJsonAsync<IntegrityUtils.IntegrityStatusResponseDto>("api/integrity/Status");
        Assert.False(status!.Approved);
        Assert.Null(status.VerifyingPublicKey);
        Assert.False(await client.GetFromJsonAsync<bool>("api/integrity/IsSuperadminConfigMode"));
        Assert.False(await client.GetFromJsonAsync<bool>("api/integrity/IsSuperadminSetupDone"));
        // Only IntegrityKey is set, so the request fails field validation with 400 before any key
        // check.
        var empty = await client.PostAsJsonAsync("api/integrity/Activate", new { IntegrityKey = _customer.ToBase58() });
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Contains("All fields must be set", await empty.Content.ReadAsStringAsync());
        // Even a well-approved key is not stored while the database is not in use.
        var activate = await client.PostAsJsonAsync("api/integrity/Activate", Request(_customer.ToBase58(), Approval(_maker)));
        // The body is read as false; the status code is not asserted here.
        Assert.False(await activate.Content.ReadFromJsonAsync<bool>());
        // Audit endpoints answer 401 in this state.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Audit/EventTypes")).StatusCode);
    }

    [Fact]
    public async Task MetadataExportValidatesAndTamperedFails()
    {
        // Built in memory with no database: id 1, customer private and public key bytes, the maker
        // public key and the decoded Base58 maker approval.
        var integrity = new Integrity(1, DateTime.UtcNow, "Test org", _customer.ToBytes(), _customer.GetPublicKey().ToBytes(),
            _maker.GetPublicKey().ToBytes(), Base58.Decode(Approval(_maker)));
        // MakeFakeData must run before MetaDataExportCSV so the export has rows; the CSV is signed
        // through SigningService with this integrity record.
        var meta = new MetaDataExportService(new SigningService(integrity));
        meta.MakeFakeData();
        var csv = meta.MetaDataExportCSV();

        Assert.Equal(MetaValid, await Submit(csv));
        // Changing one run name in the CSV breaks its signature, so the report is no longer the
        // valid one.
        Assert.NotEqual(MetaValid, await Submit(csv.Replace("Fake run 2", "Fake run 3")));
        // A key pair the maker did not approve does not validate either.
        var unapproved = new Integrity(1, DateTime.UtcNow, "Test org", _customer.ToBytes(), _customer.GetPublicKey().ToBytes(),
            _maker.GetPublicKey().ToBytes(), Base58.Decode(Approval(new PrivateKey("secp256k1"))));
        // Same customer keys, but the approval was signed by a fresh random key instead of _maker.
        var other = new MetaDataExportService(new SigningService(unapproved));
        other.MakeFakeData();
        Assert.NotEqual(MetaValid, await Submit(other.MetaDataExportCSV()));
    }

    [Fact]
    public void ActivationNeedsTheMakersApprovalAndSetsTheStatus()
    {
        var db = DatabaseFixture.CreateDatabase("integrity_tests");
        var integrity = IntegrityController(db);
        // A freshly migrated database: not approved, in superadmin configuration mode, setup not
        // done.
        Assert.False(integrity.Status().Value!.Approved);
        Assert.True(Value<bool>(integrity.IsSuperadminConfigMode()));
        Assert.False(Value<bool>(integrity.IsSuperadminSetupDone()));

        // An empty signature returns an ObjectResult with status 400 rather than an Ok result.
        var empty = Assert.IsType<ObjectResult>(integrity.Activate(Request(_customer.ToBase58(), "")).Result);
        Assert.Equal(400, empty.StatusCode);
        // Approval by an unknown key, and a key text that cannot be read, each return Ok(false); a
        // new controller then shows no key was stored by either.
        Assert.False(Value<bool>(integrity.Activate(Request(_customer.ToBase58(), Approval(new PrivateKey("secp256k1")))).Result!));
        Assert.False(Value<bool>(integrity.Activate(Request("not a key", Approval(_maker))).Result!));
        Assert.Null(IntegrityController(db).Status().Value!.VerifyingPublicKey);

        // Only the correct maker approval of the customer key activates; a new controller then
        // reads approved status, the customer public key and the organisation name.
        Assert.True(Value<bool>(integrity.Activate(Request(_customer.ToBase58(), Approval(_maker))).Result!));
        var status = IntegrityController(db).Status().Value!;
        Assert.True(status.Approved);
        Assert.Equal(_customer.GetPublicKey().ToBase58(), status.VerifyingPublicKey);
        Assert.Equal("Test org", status.Organization);
        // The same key cannot be activated twice.
        Assert.False(Value<bool>(IntegrityController(db).Activate(Request(_customer.ToBase58(), Approval(_maker))).Result!));

        // Two enabled superadmins end the superadmin configuration mode.
        using (var context = DatabaseFixture.Context(db))
        {
            // Single requires exactly one role named "Superadmin" in the migrated database.
            var role = context.Roles.Single(r => r.Name == "Superadmin");
            foreach (var name in new[] { "sa1", "sa2" })
            {
                // user.Id is read before SaveChanges to link the role row in the same save.
                var user = new P11User { UserName = name, Email = name + "@example.com", FirstName = name, LastName = "Admin", Company = "C", City = "U", Salt = new byte[] { 1 } };
                context.Users.Add(user);
                context.UserRoles.Add(new IdentityUserRole<string> { UserId = user.Id, RoleId = role.Id });
            }
            context.SaveChanges();
        }
        // With two enabled superadmins saved, configuration mode is off and setup counts as done.
        Assert.False(Value<bool>(IntegrityController(db).IsSuperadminConfigMode()));
        Assert.True(Value<bool>(IntegrityController(db).IsSuperadminSetupDone()));
    }

    [Fact]
    public async Task AuditEntryIsVerifiedListedAndExportedAndTamperingShows()
    {
        var db = DatabaseFixture.CreateDatabase("audit_tests");
        // Activation comes first so the audit service has an integrity key to sign entries with.
        Assert.True(Value<bool>(IntegrityController(db).Activate(Request(_customer.ToBase58(), Approval(_maker))).Result!));
        using (var context = DatabaseFixture.Context(db))
        {
            var repository = new AuditRepository(context);
            // P11LogAuditData returns true once the entry has been written.
            var auditService = new AuditServiceFactory(repository, context, new SigningServiceFactory(context), _session).Create();
            Assert.True(auditService.P11LogAuditData(new AuditEntry(AuditEntryEventType.Information, Written, "tester@example.com", "Test Er")));
        }

        var audit = AuditController(db);
        var entries = Value<AuditEntriesDto>(audit.GetAudit(new Filters(50, 0)));
        // Two entries are present after activation and the single write.
        Assert.Equal(2, entries.NumberOfEntries);
        // An empty IsSignatureOk marks an entry whose check passed; a failed check puts a message
        // there instead.
        Assert.All(entries.Audits, a => Assert.Equal("", a.IsSignatureOk));
        // Filtering on the "Information" event type leaves only the entry written above.
        Assert.Equal(Written, Assert.Single(Value<AuditEntriesDto>(audit.GetAudit(new Filters(50, 0) { AuditEventTypes = new() { "Information" } })).Audits).Description);
        Assert.Subset(new HashSet<string>(Value<string[]>(audit.EventTypes())), new HashSet<string> { "Information", "Export", "LoginFailed", "System" });

        // A user with no open study gets an empty id.
        Assert.Equal("", Value<string>(audit.GetCurrentStudyId("audit-no-study")));
        (await _program.ClientFor("audit-study").PostAsJsonAsync("api/study/NewStudy", new { StudyName = "Audit study", PanelType = PanelType.Target96 })).EnsureSuccessStatusCode();
        var study = _program.Services.GetRequiredService<IBlackberryDatabase>().GetUserStudyData("audit-study");
        // The expected id is the current project GUID in "D" format converted by
        // IdConverter.ToShortId.
        Assert.Equal(IdConverter.ToShortId(study.CurrentProject.GUID.ToString("D")), Value<string>(audit.GetCurrentStudyId("audit-study")));

        // A unique temp file name; ExportToFile returns the same path, and default Filters export
        // all entries.
        var file = Path.Combine(Path.GetTempPath(), $"audit-{Guid.NewGuid():N}.csv");
        Assert.Equal(file, Value<string>(await audit.ExportToFile(new ExportAuditLogDto { FileName = file, Filter = new Filters() })));
        var csv = File.ReadAllText(file);
        File.Delete(file);
        Assert.Equal(AuditValid, await Submit(csv));
        // Changing the written description in the exported CSV makes validation fail.
        Assert.NotEqual(AuditValid, await Submit(csv.Replace(Written, "written by someone else")));

        using (var context = DatabaseFixture.Context(db))
        {
            // The interpolated values become SQL parameters; updating the row directly leaves its
            // stored checksum unchanged.
            context.Database.ExecuteSql($"UPDATE \"Audits\" SET \"Description\" = {"changed"} WHERE \"Description\" = {Written}");
        }
        // A new controller reads the changed row, and its check reports the checksum mismatch.
        var changed = Value<AuditEntriesDto>(AuditController(db).GetAudit(new Filters(50, 0))).Audits.Single(a => a.Description == "changed");
        Assert.Contains("checksum does not correspond", changed.IsSignatureOk);
    }
}
