using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Lanrera.Windows.Migrations.Email
{
    [DbContext(typeof(Lanrera.Windows.Data.EmailDbContext))]
    [Migration("20260526021000_InitialCreate")]
    public partial class InitialCreate : Migration
    {
        /// <summary>
        /// Up and Down are in the other partial file; this one only adds attributes.
        /// </summary>
        public InitialCreate()
        { }
    }
}
