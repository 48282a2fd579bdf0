global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Net.Http;
global using System.Net.Http.Json;
global using Microsoft.AspNetCore.Components;
global using Microsoft.AspNetCore.Components.Forms;
global using Microsoft.AspNetCore.Components.Infrastructure;
global using Microsoft.AspNetCore.Components.Routing;
global using Microsoft.AspNetCore.Components.Web;
global using Microsoft.AspNetCore.Components.Web.Virtualization;
global using Microsoft.AspNetCore.Components.WebView.Wpf;
global using Microsoft.Extensions.Logging;
global using MudBlazor;
global using RalteRel.UI.Components;
global using RalteRel.UI.Components.Layout;
// MudBlazor has a DateRange too; the pages mean the value object.
global using DateRange = RalteRel.Core.ValueObjects.DateRange;
