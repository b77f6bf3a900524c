/*
 * Gives this Entity Framework Core migration class an explicit public parameterless constructor
 * with an empty body.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Talnomex.Backend.Data;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    public partial class AddAllocationsJsonToCashBankTransactionLine : Migration
    {
        /// <summary>
        /// Does nothing beyond the Migration base constructor.
        /// </summary>
        public AddAllocationsJsonToCashBankTransactionLine()
        {
        }
    }
}
