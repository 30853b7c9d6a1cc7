/*
 * Tests licence evaluation and activation, the password policy, first-administrator setup and
 * login, role permissions at login, and settings with audit search. Each database test builds its
 * own TestDb and passes its Factory to the services under test. Each test acts as AdminId, who
 * holds the Administrador role, or as ClerkId, who holds no role, and the clerk's protected calls
 * are expected to throw UnauthorizedAccessException.
 */
using LorveVo.Core.Entities;
using LorveVo.Security;
using LorveVo.Services;
using LorveVo.Shared;
using Microsoft.EntityFrameworkCore;

namespace LorveVo.Tests;

public class SecurityTests
{
    /// <summary>
    /// Password for the non-administrator user; the policy must accept it, since the save at 96 is
    /// expected to succeed.
    /// </summary>
    private const string StrongPassword = "Recepcion#2026x";

    [Fact]
    public void Licence_needs_a_serial_the_validator_accepts()
    {
        // No activation is expected on the test machine, so the first evaluation must be refused
        // with NotActivated and a message containing "activ".
        var license = new LicenseService(new OfficialSerialValidatorAdapter());
        var evaluation = license.Evaluate();
        Assert.False(evaluation.IsAllowed);
        Assert.Equal(LicenseStatusKind.NotActivated, evaluation.Status);
        Assert.Contains("activ", evaluation.Message);
        // A second service instance must report the same MachineId, so the id does not change
        // between instances.
        Assert.Equal(evaluation.MachineId, new LicenseService(new OfficialSerialValidatorAdapter()).Evaluate().MachineId);

        // The validator rejects this serial, and the failed activation must leave the licence
        // refused.
        Assert.False(license.Activate("ABCD-1234-EFGH-5678").IsValid);
        Assert.False(license.Evaluate().IsAllowed);

        // An activation file written by hand for this machine is re-validated and refused.
        var path = Path.Combine(ProductionSupportService.ProductDataDirectory, "License", "activation.json");
        // The licence folder may not exist yet on a machine that was never activated, and
        // WriteAllText needs it.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The $$ raw string keeps JSON's single braces literal, and only {{...}} interpolates the
        // id. The machine id matches, so only the serial can cause the refusal.
        File.WriteAllText(path, $$"""{"Serial":"ABCD-1234-EFGH-5678","MachineId":"{{evaluation.MachineId}}","ActivatedUtc":"2026-01-01T00:00:00Z"}""");
        try
        {
            // With a file present, the result is Blocked rather than NotActivated, so the stored
            // serial is checked again on each evaluation.
            var forged = license.Evaluate();
            Assert.False(forged.IsAllowed);
            Assert.Equal(LicenseStatusKind.Blocked, forged.Status);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Password_policy_refuses_weak_passwords()
    {
        // Short and simple, so it must rate Weak and be refused.
        var weak = PasswordPolicy.Evaluate("abc123");
        Assert.Equal(PasswordStrength.Weak, weak.Strength);
        Assert.False(weak.IsValid);
        // Has digits and a symbol but only lowercase letters, and is still refused, so length and
        // symbols alone do not pass.
        Assert.False(PasswordPolicy.Evaluate("solominusculas#2026").IsValid);
        // The seeded admin password must reach the top rating, VeryStrong.
        var strong = PasswordPolicy.Evaluate(TestDb.AdminPassword);
        Assert.Equal(PasswordStrength.VeryStrong, strong.Strength);
        Assert.True(strong.IsValid);
    }

    [Fact]
    public async Task First_administrator_is_created_once_and_logs_in_as_administrator()
    {
        using var t = new TestDb();
        await using (var db = t.Db())
        {
            // Deletes every role and role assignment so that no administrator exists. The admin
            // and clerk users stay.
            await db.UserRoles.ExecuteDeleteAsync();
            await db.Roles.ExecuteDeleteAsync();
        }
        var admin = new AdministrationService(t.Factory, new PasswordHasher());
        Assert.False(await admin.HasActiveAdministratorAsync());
        // A weak password is refused. The later successful call shows that this refusal created no
        // administrator.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateInitialAdministratorAsync("jefe", "Jefe de taller", "debil"));

        // The username has surrounding spaces, but the login with "jefe" works, so it is stored
        // trimmed.
        await admin.CreateInitialAdministratorAsync(" jefe ", "Jefe de taller", TestDb.AdminPassword);
        Assert.True(await admin.HasActiveAdministratorAsync());
        // Once an active administrator exists, a second initial administrator is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => admin.CreateInitialAdministratorAsync("otro", "Otro", TestDb.AdminPassword));

        var auth = new AuthenticationService(t.Factory, new PasswordHasher());
        var login = await auth.LoginAsync("jefe", TestDb.AdminPassword);
        Assert.True(login.Success);
        // The user gets exactly the one Administrador role and nothing else.
        Assert.Equal(["Administrador"], login.Value.Roles);
        Assert.True(login.Value.IsAdministrator);

        var wrong = await auth.LoginAsync("jefe", "Incorrecta#2026");
        Assert.False(wrong.Success);
        await using var check = t.Db();
        // A failed login leaves an audit row with the attempted username in Details.
        Assert.True(await check.AuditLogs.AnyAsync(a => a.Action == "LOGIN_FAILED" && a.Details == "jefe"));
    }

    [Fact]
    public async Task User_created_with_a_role_gets_its_permissions_at_login()
    {
        using var t = new TestDb();
        await using (var db = t.Db())
        {
            // The only permission in this database, so the options list has exactly one entry.
            db.Permissions.Add(new Permission { Code = "RECEPTIONS.VIEW", Name = "Ver recepciones" });
            await db.SaveChangesAsync();
        }
        var admin = new AdministrationService(t.Factory, new PasswordHasher());
        var permission = Assert.Single(await admin.GetPermissionOptionsAsync(null, t.AdminId));
        // Creates a role holding just that permission, acting as the administrator.
        Assert.True((await admin.SaveRoleAsync(null, "Recepción", "Recepción de vehículos", true, [permission.Id], t.AdminId)).Success);
        var role = (await admin.GetRoleOptionsAsync(null, t.AdminId)).Single(r => r.Name == "Recepción");

        // An empty email with the short password "corta" comes back as a failed result, not an
        // exception.
        Assert.False((await admin.SaveUserAsync(null, "maria", "María", "", "corta", true, [role.Id], t.AdminId)).Success);
        // The same username then saves, so the refused attempt stored nothing under it.
        Assert.True((await admin.SaveUserAsync(null, "maria", "María", "maria@taller.com", StrongPassword, true, [role.Id], t.AdminId)).Success);
        // The clerk has no permissions, so the call throws instead of returning a failure.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => admin.SaveUserAsync(null, "pedro", "Pedro", "", StrongPassword, true, [], t.ClerkId));

        var login = await new AuthenticationService(t.Factory, new PasswordHasher()).LoginAsync("maria", StrongPassword);
        // The login carries exactly the permission codes of the user's roles.
        Assert.Equal(["RECEPTIONS.VIEW"], login.Value.Permissions);
        Assert.False(login.Value.IsAdministrator);
    }

    [Fact]
    public async Task Setting_is_read_back_and_audit_lists_newest_first()
    {
        using var t = new TestDb();
        var admin = new AdministrationService(t.Factory, new PasswordHasher());
        await using (var db = t.Db())
        {
            // Dated one hour back so that it sorts after the UPDATE row written by the settings
            // save.
            db.AuditLogs.Add(new AuditLog { Action = "OLD", EntityName = "Test", CreatedAtUtc = DateTime.UtcNow.AddHours(-1) });
            await db.SaveChangesAsync();
        }
        var settings = await admin.GetSettingsAsync(t.AdminId);
        // Changes the returned item in place and saves the same list back.
        settings.Single(s => s.Key == "Workshop.Name").Value = "Taller Central";
        Assert.True((await admin.SaveSettingsAsync(settings, t.AdminId)).Success);
        Assert.Equal("Taller Central", (await admin.GetSettingsAsync(t.AdminId)).Single(s => s.Key == "Workshop.Name").Value);

        var audit = await admin.SearchAuditAsync("", t.AdminId);
        // Exactly two rows, newest first: the UPDATE from the settings save, then the seeded row.
        Assert.Equal(["UPDATE", "OLD"], audit.Select(a => a.Action));
        // The update row keeps the setting key in Details and the acting user's username.
        Assert.Equal("Workshop.Name", audit[0].Details);
        Assert.Equal("admin", audit[0].User);
        // The search text filters by action, so only the old row matches.
        Assert.Equal("OLD", Assert.Single(await admin.SearchAuditAsync("OLD", t.AdminId)).Action);
        // The clerk may not read the audit.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => admin.SearchAuditAsync("", t.ClerkId));
    }
}
