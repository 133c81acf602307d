/*
 * Defines the remote-control command message: an action name plus an optional scene identifier
 * that defaults to null.
 */
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace TelreRen;

public sealed record RemoteCommand(string Action, string? SceneId = null);
