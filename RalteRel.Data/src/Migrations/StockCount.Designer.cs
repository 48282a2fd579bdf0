using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using RalteRel.Data;

#nullable disable

namespace RalteRel.Data.Migrations
{
    public partial class StockCount : Migration
    {
    }
}
