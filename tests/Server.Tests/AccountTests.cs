/*
 * Tests the server's account, admin, configuration and database controllers in process against
 * throwaway PostgreSQL databases, and makes a few HTTP calls through the hosted program. The
 * constructor creates and migrates a database, clears the shared user session, stores an integrity
 * key pair whose public key is signed by a second key, and writes the audit genesis row with that
 * public key. Every helper reaches the database through Scope, which points each new scope's
 * EFContext at a connection string before anything uses it. Controller builds a real controller in
 * such a scope and gives it a principal with at most one role claim. The acting user comes from
 * the server-wide session, which LogIn sets and LogOut clears, so tests log in before any action
 * that depends on who acts. Dispose ends the scopes, clears the connection pools and drops every
 * database the test named.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using AuthenticationLibrary.Session;
using EFDataAccessLibrary.Contexts;
using EFDataAccessLibrary.Models;
using EFDataAccessLibrary.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using P11UtilsLibrary.EllipticCurve;
using Pelmemex.Blackberry.BusinessLogic;
using Pelmemex.Blackberry.Controllers;
using Pelmemex.Blackberry.Services;
using Xunit;
using static Pelmemex.Blackberry.BusinessLogic.AccountLogicUtils;

namespace Server.Tests;

/// <summary>
/// Users and accounts (api/Account, api/Admin), the password policy (api/configuration) and the
/// database settings (api/database). Each test gets a fresh migrated database (DatabaseFixture)
/// with its own integrity key pair and genesis row; the context of each request scope gets the
/// connection string from the test and the real controllers are created in that scope. The user
/// session is one per server.
/// </summary>
public sealed class AccountTests : IClassFixture<ProgramFactory>, IDisposable
{
    /// <summary>
    /// Shared password of every registered user: 12 characters, all different, with upper case,
    /// lower case, a digit and a special character, so it meets the seeded policy (length 10, 7
    /// unique characters, one of each type).
    /// </summary>
    const string Pw = "Abcdefgh1!xy";
    readonly ProgramFactory _factory;
    readonly string _cs;
    /// <summary>
    /// Holds the name of every database a test asked for, migrated or only named, so Dispose drops
    /// them even when the test fails partway.
    /// </summary>
    readonly List<string> _databases = new();
    /// <summary>
    /// The scopes stay open until Dispose, because the controllers and services handed out by Scope
    /// keep using them after Scope returns.
    /// </summary>
    readonly List<IServiceScope> _scopes = new();

    public AccountTests(ProgramFactory factory)
    {
        _factory = factory;
        // The database is created first because everything below, the integrity keys and the
        // genesis row, is written to it.
        _cs = NewDatabase(migrate: true);
        // The session belongs to the server, and the class fixture shares one server across tests,
        // so a user signed in by an earlier test is dropped here.
        Session.LogOut();
        // key is the integrity key pair that the database stores, private and public; maker only
        // signs key's Base58 public key, and only maker's public key is stored.
        var key = new PrivateKey();
        var maker = new PrivateKey();
        using (var context = DatabaseFixture.Context(_cs))
        {
            var integrity = new IntegrityRepository(context);
            integrity.Activate(key.ToBytes(), key.GetPublicKey().ToBytes(), maker.GetPublicKey().ToBytes(),
                Ecdsa.ComputeSignature(key.GetPublicKey().ToBase58(), maker).ToBytes(), DateTime.UtcNow, "Test");
            integrity.Save();
        }
        // The genesis row is written by the audit service of a fresh scope, so it lands in this
        // test's database; the test fails at once if the row cannot be added.
        Assert.True(Service<IAuditServiceFactory>().Create().AddGenesisRow("", key.GetPublicKey().ToBase58()));
    }

    public void Dispose()
    {
        // The scopes are disposed and the pools cleared before the drops, so no pooled connection
        // to a dropped database stays behind to fail on reuse.
        _scopes.ForEach(s => s.Dispose());
        NpgsqlConnection.ClearAllPools();
        // The drops run from the maintenance database postgres, with the same server and
        // credentials, because a database cannot be dropped over a connection to itself.
        using var admin = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(_cs) { Database = "postgres" }.ToString());
        admin.Open();
        foreach (var db in _databases)
        {
            // IF EXISTS covers a name made by NewDatabase(migrate: false) that no test ever
            // created.
            new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{db}\" WITH (FORCE)", admin).ExecuteNonQuery();
        }
    }

    string NewDatabase(bool migrate)
    {
        // A migrated database comes from DatabaseFixture with the prefix account_tests. Otherwise
        // only a name is made here, account_tests_ plus a Guid in 32 hex digits, on the test's
        // server, and nothing is created.
        var cs = migrate ? DatabaseFixture.CreateDatabase("account_tests")
            : new NpgsqlConnectionStringBuilder(_cs) { Database = $"account_tests_{Guid.NewGuid():N}" }.ToString();
        // The name is recorded at once, so Dispose drops the database whatever happens later.
        _databases.Add(new NpgsqlConnectionStringBuilder(cs).Database!);
        return cs;
    }

    /// <summary>
    /// The session is resolved from the root provider: one session for the whole server, shared by
    /// every scope and controller, unlike the EFContext, which each scope points at its own
    /// database.
    /// </summary>
    IUserSession Session => _factory.Services.GetRequiredService<IUserSession>();

    /// <summary>A request scope whose context uses the given database (by default the test's).</summary>
    IServiceProvider Scope(string? cs = null)
    {
        var scope = _factory.Services.CreateScope();
        _scopes.Add(scope);
        var context = scope.ServiceProvider.GetRequiredService<EFContext>();
        // The context must get its connection string before first use. cs lets a test aim one
        // controller at another database, such as the unmigrated one.
        context.Database.SetConnectionString(cs ?? _cs);
        // UpdateDbState runs after the connection string is set, so it works on the chosen
        // database.
        context.UpdateDbState();
        return scope.ServiceProvider;
    }

    /// <summary>
    /// Each call opens a fresh scope, so two Service calls never share a context.
    /// </summary>
    T Service<T>() where T : notnull => Scope().GetRequiredService<T>();

    T Controller<T>(string? role = null, string? cs = null) where T : ControllerBase
    {
        var services = Scope(cs);
        var controller = ActivatorUtilities.CreateInstance<T>(services);
        // With a role, the identity has the authentication type test and one role claim, so it
        // counts as authenticated; without a role it is anonymous. This role is separate from the
        // session: the configuration and database tests pass Superadmin while nobody is signed in.
        var user = new ClaimsPrincipal(role == null ? new ClaimsIdentity() : new ClaimsIdentity(new[] { new Claim(ClaimTypes.Role, role) }, "test"));
        // RequestServices is the scope's provider, so anything the controller resolves through its
        // HttpContext uses the same bound context.
        controller.ControllerContext = new ControllerContext { HttpContext = new DefaultHttpContext { RequestServices = services, User = user } };
        return controller;
    }

    /// <summary>
    /// An ObjectResult without an explicit status, as from Ok(value), counts as 200. Any other
    /// result type, or null, gives 0, so an assertion on a real code fails.
    /// </summary>
    static int Code(IActionResult r) => r switch { ObjectResult o => o.StatusCode ?? 200, StatusCodeResult s => s.StatusCode, _ => 0 };
    /// <summary>
    /// r.Result is null when the action returned the value directly; Code then gets null and gives
    /// 0.
    /// </summary>
    static int Code<T>(ActionResult<T> r) => Code(r.Result!);
    static object? Value(IActionResult r) => ((ObjectResult)r).Value;
    /// <summary>
    /// Casting a result that is not an ObjectResult, such as a bare status code, throws
    /// InvalidCastException.
    /// </summary>
    static T Value<T>(ActionResult<T> r) => (T)((ObjectResult)r.Result!).Value!;

    /// <summary>
    /// The user name is the e-mail's local part plus _name, so it never equals the e-mail;
    /// ChangePassword_FollowsPolicyAndHistory relies on this. Whether a registration is allowed
    /// depends on who the session says is signed in.
    /// </summary>
    Task<IActionResult> Register(string email, string role, string pw = Pw) => Controller<AccountController>().Registration(new UserForRegistrationDto
    {
        FirstName = "F", LastName = "L", Email = email, Username = email.Split('@')[0] + "_name", Company = "C", City = "X",
        PhoneNumber = "1", Role = role, Password = pw, ConfirmPassword = pw
    });

    async Task<(int, AccountLogicUtils.AuthResponseDto)> LogIn(string email, string pw = Pw)
    {
        var r = await Controller<AccountController>().LogIn(new UserForAuthenticationDto { Email = email, Password = pw });
        // The value is cast whatever the code, so a failed login still yields the AuthResponseDto
        // carrying its ErrorMessage.
        return (Code(r), (AccountLogicUtils.AuthResponseDto)Value(r)!);
    }

    /// <summary>
    /// current is null when a reset token is given instead, as after a first login; newPw is also
    /// sent as its confirmation.
    /// </summary>
    Task<IActionResult> ChangePassword(string email, string? current, string newPw, string? token = null) =>
        Controller<AccountController>().ChangePassword(new ChangePasswordDto { Email = email, Password = current, Token = token, NewPassword = newPw, NewPasswordConfirm = newPw });

    /// <summary>Two Superadmins, then (registered by the first) an Admin and an Operator.</summary>
    async Task SetUpUsers()
    {
        // The order matters. The first two Superadmins can register with nobody signed in; after
        // that, registering needs a signed-in user, so sa1 logs in before adding the Admin and the
        // Operator.
        Assert.Equal(201, Code(await Register("sa1@x.org", "Superadmin")));
        Assert.Equal(201, Code(await Register("sa2@x.org", "Superadmin")));
        Assert.Equal(200, (await LogIn("sa1@x.org")).Item1);
        Assert.Equal(201, Code(await Register("adm@x.org", "Admin")));
        Assert.Equal(201, Code(await Register("op@x.org", "Operator")));
        // Each test starts signed out and picks who acts with its own LogIn.
        Session.LogOut();
    }

    /// <summary>
    /// The listing depends on the session user, not on this controller's principal, which has no
    /// role; with nobody signed in it answers 500, as Admin_ListsUsersRolesAndCurrentUser shows.
    /// </summary>
    List<UserWithRole> Users() => (List<UserWithRole>)Value(Controller<AdminController>().GetUsers())!;

    [Fact]
    public async Task Registration_TwoSuperadminsFirst_ThenOnlySignedInUsersByRole()
    {
        var account = Controller<AccountController>();
        // Before any Superadmin exists, only the Superadmin role may be registered.
        Assert.False((bool)Value(account.IsSuperadminSetupDone())!);
        Assert.False((bool)Value(await account.CanRegisterRole("Operator"))!);
        Assert.True((bool)Value(await account.CanRegisterRole("Superadmin"))!);

        Assert.Equal(400, Code(await Register("op@x.org", "Operator")));
        Assert.Equal(201, Code(await Register("sa1@x.org", "Superadmin")));
        // Registering an e-mail a second time is refused.
        Assert.Equal(400, Code(await Register("sa1@x.org", "Superadmin")));
        Assert.Equal(400, Code(await Register("op@x.org", "Operator")));
        Assert.Equal(201, Code(await Register("sa2@x.org", "Superadmin")));
        // Two Superadmins complete the setup.
        Assert.True((bool)Value(Controller<AccountController>().IsSuperadminSetupDone())!);

        // Setup done: nobody signed in may register anybody.
        Assert.False((bool)Value(await Controller<AccountController>().CanRegisterRole("Superadmin"))!);
        Assert.Equal(400, Code(await Register("op@x.org", "Operator")));

        await LogIn("sa1@x.org");
        Assert.Equal(201, Code(await Register("adm@x.org", "Admin")));
        Assert.Equal(201, Code(await Register("op@x.org", "Operator")));
        // A registration by a signed-in user is audited with the e-mail of the user who acted.
        Assert.Contains(Scope().GetRequiredService<EFContext>().Audits, a => a.Description.Contains("sa1@x.org registered user adm@x.org"));

        await LogIn("adm@x.org");
        Assert.True((bool)Value(await Controller<AccountController>().CanRegisterRole("Operator"))!);
        Assert.False((bool)Value(await Controller<AccountController>().CanRegisterRole("Superadmin"))!);
        // An Admin may register Operators but not Superadmins.
        Assert.Equal(400, Code(await Register("sa3@x.org", "Superadmin")));

        await LogIn("op@x.org");
        // An Operator may register nobody.
        Assert.Equal(400, Code(await Register("op2@x.org", "Operator")));
        // Four users: the two Superadmins, the Admin and the Operator; none of the refused
        // registrations left a user behind.
        Assert.Equal(4, Users().Count);
    }

    [Fact]
    public async Task LogIn_GivesJwtWithRole_LogOut_EndsSession()
    {
        await SetUpUsers();
        // The allowed user-name characters are the ASP.NET Core Identity defaults.
        Assert.Equal(new IdentityOptions().User.AllowedUserNameCharacters, (string)Value(Controller<AccountController>().GetAllowedUsernameCharacters())!);

        var (code, wrong) = await LogIn("sa1@x.org", "Wrong1!pass");
        Assert.Equal((401, "Wrong username or password"), (code, wrong.ErrorMessage));
        // A wrong password and an unknown e-mail both give 401, and neither signs anybody in.
        Assert.Equal(401, (await LogIn("nobody@x.org")).Item1);
        Assert.Equal(Status.NotAuthenticated, Session.Status);

        var (ok, auth) = await LogIn("adm@x.org");
        Assert.Equal(200, ok);
        Assert.True(auth.IsPasswordChangeRequired); // new users must change their password (seeded policy)
        // The token is only decoded, not validated, to read its role claim.
        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(auth.Token);
        Assert.Equal("Admin", jwt.Claims.Single(c => c.Type == ClaimTypes.Role).Value);
        Assert.Equal("adm@x.org", Session.CurrentUser.Email);
        Assert.Equal("Admin", ((UserWithRole)Value(Controller<AdminController>().GetCurrentUser())!).Role);

        // The running program accepts the token (the request reaches the controller: no database there).
        var client = _factory.CreateClient();
        // Without a bearer token, the HTTP pipeline answers 401 before any controller runs.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/configuration/GetConfig")).StatusCode);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);
        // Unavailable then expects a 500 whose body contains service unavailable.
        await Unavailable(await client.GetAsync("api/configuration/GetConfig"));

        Assert.Equal(200, Code(Controller<AccountController>().LogOut()));
        Assert.Equal(Status.NotAuthenticated, Session.Status);
        // After logout the current user is still returned, with an empty e-mail, instead of an
        // error.
        Assert.Equal("", ((UserWithRole)Value(Controller<AdminController>().GetCurrentUser())!).Email);
    }

    [Fact]
    public async Task LogIn_LocksOutAfterFailedAttempts()
    {
        await SetUpUsers();
        // Four failures report only a wrong password; the fifth locks the account, in line with
        // the seeded FailedAttempts of 5.
        for (int i = 1; i < 5; i++)
        {
            Assert.Equal("Wrong username or password", (await LogIn("op@x.org", "Wrong1!pass")).Item2.ErrorMessage);
        }
        Assert.StartsWith("Your account is locked", (await LogIn("op@x.org", "Wrong1!pass")).Item2.ErrorMessage);
        // Once the account is locked, even the right password gives 401 with the lockout message.
        var (code, locked) = await LogIn("op@x.org");
        Assert.Equal(401, code);
        Assert.StartsWith("Your account is locked", locked.ErrorMessage);
        await LogIn("sa1@x.org");
        // The admin listing shows a non-empty LockoutEnd for the locked user.
        Assert.NotEqual("", Users().Single(u => u.Email == "op@x.org").LockoutEnd);
    }

    [Fact]
    public async Task ChangePassword_FollowsPolicyAndHistory()
    {
        await SetUpUsers();
        var (_, first) = await LogIn("sa1@x.org");
        // A new user's first login requires a change and supplies a ResetToken, which stands in
        // for the current password below.
        Assert.True(first.IsPasswordChangeRequired);
        // The user name differs from the e-mail: the history is looked up by e-mail.
        var same = (ChangePasswordResponseDto)Value(await ChangePassword("sa1@x.org", null, Pw, first.ResetToken))!;
        Assert.StartsWith("New password cannot be your current password", same.Errors!.Single());
        var weak = (ChangePasswordResponseDto)Value(await ChangePassword("sa1@x.org", null, "abcdefghij", first.ResetToken))!;
        Assert.Equal(3, weak.Errors!.Count()); // no upper-case character, number or special character
        Assert.Equal(200, Code(await ChangePassword("sa1@x.org", null, "Second2?pass", first.ResetToken)));

        var (_, second) = await LogIn("sa1@x.org", "Second2?pass");
        Assert.False(second.IsPasswordChangeRequired);
        // Outside a forced change, the current password is checked, and Pw is no longer sa1's
        // password.
        Assert.Equal("Incorrect password", ((ChangePasswordResponseDto)Value(await ChangePassword("sa1@x.org", Pw, "Third3?pass"))!).Errors!.Single());

        // Remember two recent passwords: the first one may not come back yet.
        Assert.Equal(200, Code(Controller<ConfigurationController>("Superadmin").SetConfig(new ConfigurationDto { RecentPasswords = 2, PasswordAgeLimit = 90 })));
        // Second2?pass is sa1's password now, so Third3?pass is set from it. Pw, the first
        // password, is then among the two most recent and is refused.
        Assert.Equal(200, Code(await ChangePassword("sa1@x.org", "Second2?pass", "Third3?pass")));
        var recent = (ChangePasswordResponseDto)Value(await ChangePassword("sa1@x.org", "Third3?pass", Pw))!;
        Assert.Equal("New password cannot be your current password, or any of your recent 2 password(s)", recent.Errors!.Single());
        // A change that was not forced leaves no change requirement at the next login.
        Assert.False((await LogIn("sa1@x.org", "Third3?pass")).Item2.IsPasswordChangeRequired);

        // Password aging is on (limit 90 days): an older password must be changed at login.
        var context = Scope().GetRequiredService<EFContext>();
        // 91 days is one day past the 90-day limit just set; the date is written straight into the
        // database to make the password old.
        context.Users.Single(u => u.Email == "sa1@x.org").LastPasswordChange = DateTime.UtcNow.AddDays(-91);
        context.SaveChanges();
        var (code, old) = await LogIn("sa1@x.org", "Third3?pass");
        // An aged password still logs in with 200, but a change is required and a reset token is
        // supplied.
        Assert.True(code == 200 && old.IsPasswordChangeRequired && old.ResetToken != null);
    }

    [Fact]
    public async Task ResetPassword_OnlyForUsersTheCallerMayEdit()
    {
        await SetUpUsers();
        await LogIn("adm@x.org");
        // An Admin may not reset a Superadmin's password.
        Assert.Equal(400, Code(await Controller<AccountController>().ResetPassword(new ResetPasswordDto { Email = "sa2@x.org" })));
        // An unknown e-mail gets the same 400.
        Assert.Equal(400, Code(await Controller<AccountController>().ResetPassword(new ResetPasswordDto { Email = "nobody@x.org" })));

        await LogIn("sa1@x.org");
        var reset = await Controller<AccountController>().ResetPassword(new ResetPasswordDto { Email = "op@x.org" });
        Assert.Equal(200, Code(reset));
        var temporary = ((ResetPasswordResponseDto)Value(reset)!).TemporaryPassword!;
        // The reset replaces the old password at once: Pw stops working, the temporary password
        // works, and a change is then required.
        Assert.Equal(401, (await LogIn("op@x.org")).Item1);
        var (code, auth) = await LogIn("op@x.org", temporary);
        Assert.Equal(200, code);
        Assert.True(auth.IsPasswordChangeRequired);
    }

    [Fact]
    public async Task Admin_ListsUsersRolesAndCurrentUser()
    {
        await SetUpUsers();
        Assert.Equal(500, Code(Controller<AdminController>().GetUsers())); // nobody signed in
        // A user without a role is listed with an empty role.
        var userManager = Scope().GetRequiredService<UserManager<P11User>>();
        // The user is created directly through UserManager, without registering, so it gets no
        // role.
        Assert.True((await userManager.CreateAsync(new P11User { Email = "norole@x.org", UserName = "norole", Salt = new byte[16] })).Succeeded);

        await LogIn("sa2@x.org");
        var admin = Controller<AdminController>();
        // The expected order is the alphabetical order of the e-mails, and the user without a role
        // shows an empty string.
        Assert.Equal(new[] { ("adm@x.org", "Admin"), ("norole@x.org", ""), ("op@x.org", "Operator"), ("sa1@x.org", "Superadmin"), ("sa2@x.org", "Superadmin") },
            Users().Select(u => (u.Email, u.Role)));
        Assert.Equal("sa2@x.org", ((UserWithRole)Value(admin.GetCurrentUser())!).Email);
        // The roles are sorted before comparing, so their order in the answer does not matter.
        Assert.Equal(new[] { "Admin", "Operator", "Superadmin" }, ((List<string>)Value(admin.GetRoles())!).Order());
    }

    [Fact]
    public async Task Admin_UpdatesRoleAndDisablesUsers()
    {
        await SetUpUsers();
        await LogIn("sa1@x.org");
        // UpdateUser takes a whole UserWithRole as listed: role and city are changed on the listed
        // object and sent back, and the list is read again to check that both were stored.
        var op = Users().Single(u => u.Email == "op@x.org");
        op.Role = "Admin";
        op.City = "Uppsala";
        Assert.Equal(200, Code(await Controller<AdminController>().UpdateUser(op)));
        op = Users().Single(u => u.Email == "op@x.org");
        Assert.Equal(("Admin", "Uppsala"), (op.Role, op.City));

        op.Disabled = true;
        Assert.Equal(200, Code(await Controller<AdminController>().UpdateUser(op)));
        // A disabled account gets its own message at login.
        Assert.Equal("Your account is disabled, please contact an administrator", (await LogIn("op@x.org")).Item2.ErrorMessage);

        // Only two Superadmins: neither may be demoted, nor by an Admin; nobody changes their own role.
        await LogIn("sa1@x.org");
        var sa2 = Users().Single(u => u.Email == "sa2@x.org");
        sa2.Role = "Admin";
        // sa1 may not demote sa2, since that would leave a single Superadmin.
        Assert.Equal(400, Code(await Controller<AdminController>().UpdateUser(sa2)));
        await LogIn("adm@x.org");
        Assert.Equal(400, Code(await Controller<AdminController>().UpdateUser(sa2)));
        // The refused updates left sa2's role unchanged.
        Assert.Equal("Superadmin", Users().Single(u => u.Email == "sa2@x.org").Role);
        var self = Users().Single(u => u.Email == "adm@x.org");
        self.Role = "Operator";
        // An Admin changing their own role is refused, and the role stays Admin.
        Assert.Equal(400, Code(await Controller<AdminController>().UpdateUser(self)));
        Assert.Equal("Admin", Users().Single(u => u.Email == "adm@x.org").Role);
    }

    [Fact]
    public async Task Admin_CapabilityChecks()
    {
        await SetUpUsers();
        await LogIn("sa1@x.org");
        Assert.True((bool)Value(Controller<AdminController>().CanEditUserInfo("sa2@x.org"))!);
        // While only two Superadmins exist, sa1 may edit sa2 but not disable them; this changes
        // once a third Superadmin is registered at the end of this test.
        Assert.False((bool)Value(Controller<AdminController>().CanDisableUser("sa2@x.org"))!);
        Assert.True((bool)Value(Controller<AdminController>().CanSetRole("op@x.org", "Superadmin"))!);
        // A Superadmin may not change their own role.
        Assert.False((bool)Value(Controller<AdminController>().CanSetRole("sa1@x.org", "Admin"))!);
        // For an unknown e-mail, CanSetRole answers 400 rather than false.
        Assert.Equal(400, Code(Controller<AdminController>().CanSetRole("nobody@x.org", "Admin")));

        await LogIn("adm@x.org");
        // An Admin may reset an Operator's password, disable it and raise it to Admin, but may not
        // make it a Superadmin or act on any Superadmin.
        Assert.False((bool)Value(Controller<AdminController>().CanEditUserInfo("sa2@x.org"))!);
        Assert.False((bool)Value(Controller<AdminController>().CanResetPassword("sa1@x.org"))!);
        Assert.True((bool)Value(Controller<AdminController>().CanResetPassword("op@x.org"))!);
        Assert.True((bool)Value(Controller<AdminController>().CanDisableUser("op@x.org"))!);
        Assert.True((bool)Value(Controller<AdminController>().CanSetRole("op@x.org", "Admin"))!);
        Assert.False((bool)Value(Controller<AdminController>().CanSetRole("op@x.org", "Superadmin"))!);
        Assert.False((bool)Value(Controller<AdminController>().CanSetRole("sa2@x.org", "Admin"))!);

        await LogIn("op@x.org");
        // An Operator may neither edit another user nor change their role.
        Assert.False((bool)Value(Controller<AdminController>().CanEditUserInfo("adm@x.org"))!);
        Assert.False((bool)Value(Controller<AdminController>().CanSetRole("adm@x.org", "Operator"))!);

        // With a spare Superadmin, another one may be disabled.
        await LogIn("sa1@x.org");
        // Only a signed-in Superadmin may register a Superadmin, hence the LogIn above.
        Assert.Equal(201, Code(await Register("sa3@x.org", "Superadmin")));
        Assert.True((bool)Value(Controller<AdminController>().CanDisableUser("sa2@x.org"))!);
    }

    [Fact]
    public void Configuration_GetsAndSetsPasswordPolicy()
    {
        // With no SetConfig yet, the policy is the seeded one: length 10, 7 unique characters, at
        // least one character of each type, no password history, an aging limit of 90 days with
        // aging off, and lockout after 5 failures.
        var policy = Value(Controller<ConfigurationController>().GetConfig());
        Assert.Equal((10, 7, "1,1,1,1", 0, 90, false, 5), (policy.MinPasswordLength, policy.MinUniqueChars,
            $"{policy.MinUpperCase},{policy.MinLowerCase},{policy.MinNumbers},{policy.MinNonAlpha}", policy.RecentPasswords, policy.PasswordAgeLimit, policy.PasswordAgingEnabled, policy.FailedAttempts));

        // 9 unique characters stays within 12 - 3 = 9, and 3 upper-case characters within 12 / 4 =
        // 3, so this policy passes the checks tested below.
        var set = new ConfigurationDto { MinPasswordLength = 12, MinUniqueChars = 9, MinUpperCase = 3, RecentPasswords = 4, PasswordAgeLimit = 60, FailedAttempts = 3 };
        Assert.Equal(200, Code(Controller<ConfigurationController>("Superadmin").SetConfig(set)));
        policy = Value(Controller<ConfigurationController>().GetConfig());
        Assert.Equal((12, 9, 3, 4, 60, 3), (policy.MinPasswordLength, policy.MinUniqueChars, policy.MinUpperCase, policy.RecentPasswords, policy.PasswordAgeLimit, policy.FailedAttempts));
        // The count covers the whole test database; only this one SetConfig has run, so all seven
        // Password entries come from it.
        Assert.Equal(7, Scope().GetRequiredService<EFContext>().Audits.Count(a => a.EntryType == AuditEntryEventType.ApplicationCategory && a.Description.StartsWith("Password")));

        // Unique characters at most length - 3; no character type above a quarter of the length.
        Assert.Equal(400, Code(Controller<ConfigurationController>("Superadmin").SetConfig(new ConfigurationDto { MinPasswordLength = 10, MinUniqueChars = 8, PasswordAgeLimit = 90 })));
        // The previous call fails with 8 unique characters against 10 - 3 = 7; this one fails with
        // 3 numbers against 10 / 4 = 2.5.
        Assert.Equal(400, Code(Controller<ConfigurationController>("Superadmin").SetConfig(new ConfigurationDto { MinPasswordLength = 10, MinNumbers = 3, PasswordAgeLimit = 90 })));
        // The refused settings leave the stored policy as it was, with length 12.
        Assert.Equal(12, Value(Controller<ConfigurationController>().GetConfig()).MinPasswordLength);
    }

    [Fact]
    public async Task Database_StatusConnectionStringPasswordAndUpdate()
    {
        // Database = null gives a connection string for the server alone, without a database.
        var server = new NpgsqlConnectionStringBuilder(_cs) { Database = null }.ToString();
        Assert.Equal((int)DbState.Operational, Value(Controller<DatabaseController>().Status()));
        Assert.True(Value(await Controller<DatabaseController>().TestConnectionString(new DatabaseUtils.TestDbConnectionRequestDto { ConnectionString = server })));
        // Port 1 with a 2-second timeout makes the check fail fast, and it answers false rather
        // than an error.
        Assert.False(Value(await Controller<DatabaseController>().TestConnectionString(new DatabaseUtils.TestDbConnectionRequestDto { ConnectionString = new NpgsqlConnectionStringBuilder(server) { Port = 1, Timeout = 2 }.ToString() })));

        Assert.True(Value(await Controller<DatabaseController>("Superadmin").SetConnectionString(new DatabaseUtils.DbConfigRequestDto { ConnectionString = _cs })));
        Assert.True(Value(await Controller<DatabaseController>().TestConnectionString(new DatabaseUtils.TestDbConnectionRequestDto { UseStored = true })));
        // With the Superadmin role, the stored string comes back in full.
        Assert.Equal(_cs, Value(Controller<DatabaseController>("Superadmin").GetConnectionString(new DatabaseUtils.EmergencyDbConfigRequestDto())).ConnectionString);
        var masked = Value(Controller<DatabaseController>().GetConnectionString(new DatabaseUtils.EmergencyDbConfigRequestDto()));
        // Without that role, the string comes back masked, with the user name replaced.
        Assert.True(masked.IsMasked);
        Assert.Contains("Username=⚹⚹⚹⚹⚹", masked.ConnectionString);
        // Setting the connection string without the Superadmin role is refused with 500.
        Assert.Equal(500, Code(await Controller<DatabaseController>().SetConnectionString(new DatabaseUtils.DbConfigRequestDto { ConnectionString = server })));

        // The connection (emergency) password: set by a Superadmin while the database works.
        var password = new DatabaseUtils.ConnectionPasswordRequestDto { ConnectionPassword = "secret1" };
        // Without the Superadmin role, setting the connection password gives 500.
        Assert.Equal(500, Code(Controller<DatabaseController>().ConnectionPassword(password)));
        // abcd is refused even for a Superadmin, while secret1 is accepted.
        Assert.Equal(500, Code(Controller<DatabaseController>("Superadmin").ConnectionPassword(new DatabaseUtils.ConnectionPasswordRequestDto { ConnectionPassword = "abcd" })));
        Assert.True(Value(Controller<DatabaseController>("Superadmin").ConnectionPassword(password)));
        // With the stored password, the full string comes back without any role, and the spaces
        // around " secret1 " are ignored.
        Assert.Equal(_cs, Value(Controller<DatabaseController>().GetConnectionString(new DatabaseUtils.EmergencyDbConfigRequestDto { Password = " secret1 " })).ConnectionString);
        Assert.Equal(400, Code(Controller<DatabaseController>().GetConnectionString(new DatabaseUtils.EmergencyDbConfigRequestDto { Password = "secret2" })));

        // Update (migrate) an empty database: the password is asked for now that one is stored.
        var empty = NewDatabase(migrate: false);
        // The empty database is only named, so a controller bound to it reports NotUpdatedDb.
        Assert.Equal((int)DbState.NotUpdatedDb, Value(Controller<DatabaseController>(cs: empty).Status()));
        // A wrong password stops the update with 400; the right one migrates the database, which
        // then reports Operational.
        Assert.Equal(400, Code(await Controller<DatabaseController>(cs: empty).UpdateDatabase(new DatabaseUtils.EmergencyDbConfigRequestDto { Password = "secret2" })));
        Assert.True(Value(await Controller<DatabaseController>(cs: empty).UpdateDatabase(new DatabaseUtils.EmergencyDbConfigRequestDto { Password = "secret1" })));
        Assert.Equal((int)DbState.Operational, Value(Controller<DatabaseController>(cs: empty).Status()));
    }

    /// <summary>
    /// Shared check for the hosted program's 500 answer whose body contains service unavailable.
    /// </summary>
    static async Task Unavailable(HttpResponseMessage response)
    {
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("service unavailable", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WithoutLicence_TheRunningProgramAnswersServiceUnavailable()
    {
        var client = _factory.CreateClient();
        // The account endpoints answer service unavailable over HTTP, even for anonymous calls.
        await Unavailable(await client.PostAsJsonAsync("api/Account/LogIn", new { email = "sa1@x.org", password = Pw }));
        await Unavailable(await client.GetAsync("api/Account/IsSuperadminSetupDone"));
        // The admin listing needs authentication, so it stops at 401 first.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("api/Admin/GetUsers")).StatusCode);
        // The database status endpoint still answers, with state 0.
        Assert.Equal("0", await client.GetStringAsync("api/database/Status"));
        var password = await client.PostAsJsonAsync("api/database/ConnectionPassword", new { connectionPassword = "secret1" });
        // Setting the connection password needs an operational database.
        Assert.Contains("Cannot set the connection password without an operational database", await password.Content.ReadAsStringAsync());
        // UpdateDatabase fails with 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await client.PostAsJsonAsync("api/database/UpdateDatabase", new { password = "" })).StatusCode);
    }

    /// <summary>
    /// The installer starts a cluster on localhost:5432 in "Contoso Labs/NPX Signature/DbData" below
    /// the working folder. A program of its own: no connection password is stored.
    /// </summary>
    [Fact]
    public async Task Database_AutoInstallLocalDb_InstallsMigratesAndRefusesASecondInstall()
    {
        // A separate ProgramFactory, so the connection string that this installation stores stays
        // out of the program the class shares.
        using var program = new ProgramFactory();
        var client = program.CreateClient();
        var cwd = Directory.GetCurrentDirectory();
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), $"local-db-{Guid.NewGuid():N}")).FullName; // open to the postgres account
        // The installer writes below the current directory, a setting for the whole process, so
        // the directory is switched to the temporary folder and restored in finally.
        Directory.SetCurrentDirectory(folder);
        try
        {
            Assert.Equal("Installation successful", await (await client.PostAsJsonAsync("api/database/AutoInstallLocalDb", new { password = "" })).ApiText());
            var stored = (string)(await client.ApiPost("database/GetConnectionString", new { }))["connectionString"];
            // The stored string points at the local server, database NPXSignature, user postgres;
            // the assertion leaves the password open.
            Assert.StartsWith("Host=localhost;Port=5432;Database=NPXSignature;Username=postgres;Password=", stored);
            Assert.Equal("true", await (await client.PostAsJsonAsync("api/database/TestConnectionString", new { connectionString = stored })).ApiText());
            using (var context = DatabaseFixture.Context(stored))
            {
                // No migrations are pending: the installation also migrated the new database.
                Assert.Empty(context.Database.GetPendingMigrations());
            }

            // A second installation into the same folder fails and reports the installer's exit
            // code.
            var second = await client.PostAsJsonAsync("api/database/AutoInstallLocalDb", new { password = "" });
            Assert.Equal(HttpStatusCode.InternalServerError, second.StatusCode);
            Assert.Contains("Installation failed with exit code", await second.Content.ReadAsStringAsync());
        }
        finally
        {
            // The working directory is restored before the rest of the cleanup, which may throw.
            Directory.SetCurrentDirectory(cwd);
            NpgsqlConnection.ClearAllPools();
            var pidFile = Path.Combine(folder, "Contoso Labs", "NPX Signature", "DbData", "postmaster.pid");
            // Runs only when the installer got as far as starting a server; the first line of
            // postmaster.pid is the server's process id, which gets the SIGINT below.
            if (File.Exists(pidFile))
            {
                // A fast shutdown of the server the installer started.
                System.Diagnostics.Process.Start("kill", new[] { "-INT", File.ReadLines(pidFile).First() })!.WaitForExit();
                // Waits up to 100 × 100 ms = 10 s for the server to remove its pid file on
                // shutdown, so the folder can then be deleted.
                for (int i = 0; i < 100 && File.Exists(pidFile); i++) await Task.Delay(100);
            }
            // Deletes the temporary folder and everything in it, including the database cluster.
            Directory.Delete(folder, true);
        }
    }
}
