using System;
using MireBex.Core.Data;

namespace MireBex.Core.Models
{
    public static class Ids
    {
        /// <summary>
        /// 32 lowercase hex digits with no hyphens.
        /// </summary>
        public static string New() { return Guid.NewGuid().ToString("N"); }
    }

    [Table("users")]
    public class User
    {
        /// <summary>
        /// New entities get a fresh id at construction, so a loaded row must overwrite it.
        /// </summary>
        public string Id { get; set; } = Ids.New();
        public string Username { get; set; }
        public string PasswordHash { get; set; }
        public string PinHash { get; set; }
        public string DisplayName { get; set; }
        public UserRole Role { get; set; }
        public bool Active { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;
        public DateTime? LastLoginAt { get; set; }

        /// <summary>The display name, or the login name when the display name is empty.</summary>
        [NotMapped]
        public string Name { get { return !string.IsNullOrWhiteSpace(DisplayName) ? DisplayName : Username; } }
    }

    [Table("categories")]
    public class Category
    {
        public string Id { get; set; } = Ids.New();
        public string Name { get; set; }
        public string Color { get; set; }
        public int SortOrder { get; set; }
        public bool Active { get; set; } = true;
        public DateTime CreatedAt { get; set; } = Clock.Now;

        public int MinAge { get; set; }
    }
}
