/*
 * Exporter contract: Export returns a list of strings, or null.
 */
using System.Collections.Generic;
using Pegasus.Common.Contracts.DataEngine;

namespace Pegasus.Backend.Engines.DataEngine;

public interface IExporter
{
    List<string>? Export(ExportDataParameter exportDataParameter);
}
