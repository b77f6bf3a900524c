using Microsoft.EntityFrameworkCore.Migrations;

namespace Talnomex.Backend.Migrations
{
    public partial class AddAvatarUrlToUser : Migration
    {
    }
}
