using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;

namespace SQLBackupMaster.Plugin.Manager
{
    /// <summary>
    /// A DirectoryCatalog that does not fail as a whole: a file that cannot be loaded adds nothing,
    /// an assembly some of whose types cannot be loaded or reflected over adds the parts that can,
    /// and each such file is reported in ModuleLoadErrors.
    /// </summary>
    public class SafeDirectoryCatalog : ComposablePartCatalog
    {
        private readonly AggregateCatalog catalog = new AggregateCatalog();

        public SafeDirectoryCatalog(string directory, string searchPattern)
        {
            foreach (string fileName in Directory.EnumerateFiles(directory, searchPattern))
            {
                var errors = new List<string>();
                try
                {
                    Type[] types;
                    try
                    {
                        types = Assembly.LoadFrom(fileName).GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        types = ex.Types.Where(type => type != null).ToArray();
                        errors.AddRange(ex.LoaderExceptions.Select(e => e.Message));
                    }

                    foreach (Type type in types)
                    {
                        try
                        {
                            // Reading Parts reflects over the type's members, which fails for a
                            // type whose members name a type that cannot be loaded.
                            var typeCatalog = new TypeCatalog(type);
                            if (typeCatalog.Parts.Any())
                            {
                                catalog.Catalogs.Add(typeCatalog);
                            }
                        }
                        catch (Exception ex)
                        {
                            errors.Add(ex.Message);
                        }
                    }
                }
                catch (Exception ex)
                {
                    errors.Add(ex.Message);
                }

                if (errors.Count > 0)
                {
                    ModuleLoadErrors.Add((fileName, string.Join(" ", errors.Distinct())));
                }
            }
        }

        public List<(string fileName, string error)> ModuleLoadErrors { get; } = new List<(string fileName, string error)>();

        public override IQueryable<ComposablePartDefinition> Parts => catalog.Parts;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                catalog.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
