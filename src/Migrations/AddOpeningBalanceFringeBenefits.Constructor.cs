/*
 * Gives this Entity Framework Core migration a public parameterless constructor that adds no setup
 * of its own.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Talnomex.Backend.Migrations
{
    public partial class AddOpeningBalanceFringeBenefits : Migration
    {
        /// <summary>
        /// Empty body, so only the base Migration constructor runs.
        /// </summary>
        public AddOpeningBalanceFringeBenefits()
        {
        }
    }
}
