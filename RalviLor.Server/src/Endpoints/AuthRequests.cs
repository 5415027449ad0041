using System.Security.Claims;
using Dapper;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.Sqlite;
using RalviLor.Server;

namespace RalviLor.Server.Endpoints;

public sealed record RegisterRequest(string Username, string DisplayName,
    string Password, string Department);
public sealed record ForgotRequest(string Username, string Machine);
public sealed record ResetRequest(string Username, string RequestCode,
    string MasterCode, string Password);
public sealed record MasterCodeRequest(string Username, string RequestCode);
public sealed record SetupRequest(string Username, string DisplayName, string Password, string CompanyName);
public sealed record LoginRequest(string Username, string Password);
public sealed record ProfileRequest(string DisplayName, string? StatusText);
public sealed record PresenceRequest(string Presence);
public sealed record ChangePasswordRequest(string Current, string Password);
