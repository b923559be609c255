/*
 * Defines the possible outcomes of a license activation as an enum with explicit numeric values.
 */
using LeiheVerwaltung.Controllers;
using LeiheVerwaltung.Data;
using LeiheVerwaltung.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace LeiheVerwaltung.Services;
/// <summary>
/// The explicit values keep each member's number fixed even if members are reordered.
/// </summary>
public enum LicenseActivationResult { Ok = 0, Ungueltig = 1, Abgelaufen = 2, NichtNeuer = 3 }
