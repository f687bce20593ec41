// Stand-in for the company portal's auth, core and CRM APIs (paths under /api); see StubServer.cs.
using System.Text.Json.Nodes;

namespace KatipServers;

public static class PortalApi
{
    public record LoginBody(string UserName, string Password, string? TurnstileToken);
    public record CredentialBody(int BranchId, string KatipUsername, string KatipPassword);
    public record BackupCodeUpdateBody(bool IsUsed, DateTime? UsedAt);
    public record KatipTokenBody(int BranchId, string KatipToken, bool IsActive);
    public record BranchSessionBody(int BranchId, string CookiesJson, string KatipToken);
    public record SyncBody(string Token, int CompanyId, int BranchId);

    public static void Map(WebApplication app, StubState state)
    {
        IResult Locked(Func<IResult> handler)
        {
            lock (state.Gate) return handler();
        }

        int CallerId(HttpContext context)
        {
            lock (state.Gate) return state.IssuedTokens[context.Request.Headers.Authorization.ToString()["Bearer ".Length..]];
        }

        // Every /api call but the login needs a bearer token this server issued.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/Auth/login"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                bool issued;
                lock (state.Gate) issued = header.StartsWith("Bearer ") && state.IssuedTokens.ContainsKey(header["Bearer ".Length..]);
                if (!issued)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }
            }
            await next();
        });

        app.MapPost("/api/Auth/login", (LoginBody body) => Locked(() =>
        {
            var user = state.Users.FirstOrDefault(u => u.UserName == body.UserName && u.Password == body.Password);
            if (user == null || string.IsNullOrWhiteSpace(body.TurnstileToken)) return Results.Unauthorized();
            var token = Guid.NewGuid().ToString("N");
            state.IssuedTokens[token] = user.Id;
            return Results.Ok(new
            {
                token,
                expiration = DateTime.UtcNow.AddHours(8),
                user = new { user.Id, user.UserName, user.Email, user.FirstName, user.LastName, user.CompanyId, user.BranchId }
            });
        }));

        app.MapGet("/api/UserBranchAccess/user/{userId:int}/branches", (int userId) => Locked(() =>
        {
            var user = state.Users.FirstOrDefault(u => u.Id == userId);
            return user == null
                ? Results.NotFound()
                : Results.Ok(new { branches = state.Branches.Where(b => user.BranchIds.Contains(b.BranchId)) });
        }));

        // Branch e-Devlet credentials
        app.MapGet("/api/BranchKatipCredential/branch/{branchId:int}", (int branchId) =>
            Locked(() => Results.Ok(state.Credentials.Where(c => c.BranchId == branchId).ToList())));

        app.MapGet("/api/BranchKatipCredential/{id:int}", (int id) => Locked(() =>
            state.Credentials.FirstOrDefault(c => c.Id == id) is { } credential ? Results.Ok(credential) : Results.NotFound()));

        app.MapPost("/api/BranchKatipCredential", (CredentialBody body) => Locked(() =>
        {
            var credential = new CredentialRow
            {
                Id = state.Credentials.Select(c => c.Id).DefaultIfEmpty().Max() + 1,
                BranchId = body.BranchId,
                KatipUsername = body.KatipUsername,
                KatipPassword = body.KatipPassword
            };
            state.Credentials.Add(credential);
            return Results.Ok(credential);
        }));

        app.MapPut("/api/BranchKatipCredential/{id:int}", (int id, CredentialBody body) => Locked(() =>
        {
            if (state.Credentials.FirstOrDefault(c => c.Id == id) is not { } credential) return Results.NotFound();
            credential.BranchId = body.BranchId;
            credential.KatipUsername = body.KatipUsername;
            credential.KatipPassword = body.KatipPassword;
            return Results.Ok(credential);
        }));

        // e-Devlet backup codes
        app.MapGet("/api/BranchBackupCode/branch/{branchId:int}", (int branchId) =>
            Locked(() => Results.Ok(state.BackupCodes.Where(c => c.BranchId == branchId).ToList())));

        app.MapGet("/api/BranchBackupCode/branch/{branchId:int}/unused", (int branchId) =>
            Locked(() => Results.Ok(state.BackupCodes.Where(c => c.BranchId == branchId && !c.IsUsed).ToList())));

        app.MapPut("/api/BranchBackupCode/{id:int}", (int id, BackupCodeUpdateBody body) => Locked(() =>
        {
            if (state.BackupCodes.FirstOrDefault(c => c.Id == id) is not { } code) return Results.NotFound();
            code.IsUsed = body.IsUsed;
            code.UsedAt = body.UsedAt;
            return Results.Ok(code);
        }));

        // Branch İSG-KATİP tokens
        app.MapGet("/api/BranchKatipToken/by-branch/{branchId:int}", (int branchId) => Locked(() =>
            state.KatipTokens.FirstOrDefault(t => t.BranchId == branchId) is { } token ? Results.Ok(token) : Results.NotFound()));

        app.MapPost("/api/BranchKatipToken", (KatipTokenBody body) => Locked(() =>
        {
            var token = new KatipTokenRow
            {
                Id = state.KatipTokens.Select(t => t.Id).DefaultIfEmpty().Max() + 1,
                BranchId = body.BranchId,
                KatipToken = body.KatipToken,
                IsActive = true,
                CreatedDate = DateTime.UtcNow
            };
            state.KatipTokens.Add(token);
            return Results.Ok(token);
        }));

        app.MapPut("/api/BranchKatipToken/{id:int}", (int id, KatipTokenBody body) => Locked(() =>
        {
            if (state.KatipTokens.FirstOrDefault(t => t.Id == id) is not { } token) return Results.NotFound();
            token.KatipToken = body.KatipToken;
            token.IsActive = body.IsActive;
            token.UpdatedDate = DateTime.UtcNow;
            return Results.Ok(token);
        }));

        // Branch browser sessions
        app.MapGet("/api/BranchSession/branch/{branchId:int}", (int branchId) => Locked(() =>
            state.BranchSessions.FirstOrDefault(s => s.BranchId == branchId) is { } session ? Results.Ok(session) : Results.NotFound()));

        app.MapGet("/api/BranchSession/branch/{branchId:int}/exists", (int branchId) => Locked(() =>
        {
            var session = state.BranchSessions.FirstOrDefault(s => s.BranchId == branchId);
            return Results.Ok(new { exists = session != null, savedAt = session?.SavedAt, hasKatipToken = !string.IsNullOrEmpty(session?.KatipToken) });
        }));

        app.MapPost("/api/BranchSession", (BranchSessionBody body) => Locked(() =>
        {
            state.BranchSessions.RemoveAll(s => s.BranchId == body.BranchId);
            var session = new BranchSessionRow { BranchId = body.BranchId, CookiesJson = body.CookiesJson, KatipToken = body.KatipToken, SavedAt = DateTime.Now };
            state.BranchSessions.Add(session);
            return Results.Ok(session);
        }));

        // Reports the program sends
        app.MapPost("/api/KatipBrowserUserInfo", (HttpContext context, JsonObject report) =>
        {
            var userId = CallerId(context);
            return Locked(() => { state.UserInfoReports.Add((userId, report)); return Results.Ok(); });
        });

        app.MapPost("/api/KatipContractAssignmentLogs", (HttpContext context, JsonObject record) =>
        {
            var userId = CallerId(context);
            return Locked(() => { state.AssignmentLogs.Add((userId, record)); return Results.Ok(); });
        });

        // Syncs: the contract syncs read İSG-KATİP with the branch's token, so an unknown token is refused.
        IResult ContractSync(string module, SyncBody body) => Locked(() =>
        {
            if (!state.IsgKatip.Tokens.Contains(body.Token)) return Results.BadRequest("İSG-KATİP token geçersiz.");
            state.Syncs.Add((module, body.CompanyId, body.BranchId));
            return Results.Ok();
        });

        app.MapPost("/api/PersonelSozlesmeleri/sync", (SyncBody body) => ContractSync("PersonelSozlesmeleri", body));
        app.MapPost("/api/HizmetSozlesmeleri/sync", (SyncBody body) => ContractSync("HizmetSozlesmeleri", body));
        app.MapPost("/api/Customer/sync-from-hizmet-sozlesmeleri", (int companyId, int branchId) => Locked(() =>
        {
            state.Syncs.Add(("Customer", companyId, branchId));
            return Results.Ok();
        }));
    }
}
