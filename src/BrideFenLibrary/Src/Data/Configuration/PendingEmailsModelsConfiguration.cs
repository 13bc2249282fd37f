/*
 * Maps the PendingEmail entity to the PendingEmails table; calling ConfigurePendingEmails on a
 * ModelBuilder applies that mapping.
 */
using BrideFen.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BrideFen.Data.Configuration;

public static class PendingEmailsModelsConfiguration
{
    public static void ConfigurePendingEmails(this ModelBuilder builder)
    {
        builder.ApplyConfiguration(new PendingEmailsConfiguration());
    }
}

internal class PendingEmailsConfiguration : IEntityTypeConfiguration<PendingEmail>
{
    public void Configure(EntityTypeBuilder<PendingEmail> builder)
    {
        // Only the table name is set here, so columns follow EF Core conventions and the entity's
        // attributes.
        builder.ToTable("PendingEmails");
    }
}
