global using System;
global using System.Windows;
global using Microsoft.Extensions.FileProviders;
global using Microsoft.Extensions.Hosting;
global using Platform.Hosting.Configuration;
global using Platform.Logging;
