using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;

#nullable disable

namespace Talnomex.Backend.Migrations
{
	[DbContext(typeof(Data.CompanyDbContext))]
	[Migration("20260904175723_AddFixedAssetFirstPaymentDate")]
	public partial class AddFixedAssetFirstPaymentDate : Migration
	{
	}
}
