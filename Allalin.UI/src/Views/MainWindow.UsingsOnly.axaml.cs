using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Allalin.Core.Interfaces;
using Allalin.Core.Models;
using Allalin.Core.Services;
using Allalin.Providers.WinRM;
using Microsoft.Extensions.Logging;
using Serilog;
using Allalin.UI.ViewModels;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Allalin.Data;
using Allalin.Data.Entities;
using Allalin.UI.Helpers;
using Allalin.Data.Repositories;
using Allalin.UI.Views;
using Iciclecreek.Avalonia.Terminal;
using OpenMcdf;
using Avalonia.Controls.Documents;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;

namespace Allalin.UI.Views;

public partial class MainWindow : Window
{
}
