/*
 * A plain record that ties a folder slug and config type to a file path and a variable name.
 */
namespace MeltaVel.Core.Models
{
    public class UsernameFileConfig
    {
        public int Id { get; set; }

        public string FolderSlug { get; set; } = null!;

        public string ConfigType { get; set; } = null!;

        public string Path { get; set; } = null!;

        public string Variable { get; set; } = null!;
    }
}
