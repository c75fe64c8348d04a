// Stands in for the host program that loads the plug-in (see README): resource URIs and icons.
// A glyph is only opened, not drawn.
using System;
using System.IO;
using System.Linq;
using System.Resources;

namespace NationalInstruments
{
    public static class ResourceHelpers
    {
        static ResourceHelpers()
        {
            if (!UriParser.IsKnownScheme("pack"))
            {
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }

        /// <summary>
        /// The pack URI of a resource that is built into the type's assembly.
        /// </summary>
        public static Uri MakeResourceUri(Type type, string path)
        {
            return new Uri("pack://application:,,,/" + type.Assembly.GetName().Name + ";component/" + path);
        }
    }
}

namespace NationalInstruments.Core
{
    public class NineGridData
    {
        private NineGridData(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }

        /// <summary>
        /// Opens the resource that a pack URI names among its assembly's resources; throws
        /// IOException when it is not there.
        /// </summary>
        public static NineGridData FromUri(Uri uri)
        {
            var parts = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Split(new[] { ";component/" }, 2, StringSplitOptions.None);
            var assembly = AppDomain.CurrentDomain.GetAssemblies().First(a => a.GetName().Name == parts[0]);
            using (var resources = assembly.GetManifestResourceStream(parts[0] + ".g.resources"))
            using (var reader = new ResourceSet(resources ?? throw new IOException("No resources in " + parts[0])))
            using (var glyph = reader.GetObject(parts[1].ToLowerInvariant()) as Stream)
            {
                if (glyph == null)
                {
                    throw new IOException("Cannot locate resource " + uri);
                }
            }
            return new NineGridData(uri);
        }
    }
}
