/*
 * Product name, version and mutex name as compile-time constants.
 */
using System;

namespace PelmeVia.Tools
{
  internal static class AppInfo
  {
    public const string ProductName = "SolneVel";
    public const string Version = "0.11.1";
    /// <summary>
    /// The Local\ prefix scopes this Windows object name to the current login session.
    /// </summary>
    public const string MutexName = @"Local\PelmeVia.SolneVel.Application.v1";
  }
}
