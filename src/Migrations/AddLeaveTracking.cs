using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    public partial class AddLeaveTracking : Migration
    {

    }
}
