using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace RalteRel.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(RalteRelDbContext))]
    [Migration("20260502032153_Initial")]
    public partial class Initial : Migration
    {
    }
}
