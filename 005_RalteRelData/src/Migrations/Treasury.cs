#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace RalteRel.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RalteRelDbContext))]
    [Migration("20260504041613_Treasury")]
    public partial class Treasury : Migration
    {
    }
}
