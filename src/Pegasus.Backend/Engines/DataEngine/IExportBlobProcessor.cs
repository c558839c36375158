/*
 * Contract for turning measurements into export text: PreProcessMeasurements receives the whole
 * list, while ProcessBlob and GetHeader each take one measurement.
 */
using System.Collections.Generic;
using Pegasus.Backend.Core.DataObjects;

namespace Pegasus.Backend.Engines.DataEngine;

public interface IExportBlobProcessor
{
    void PreProcessMeasurements(List<Measurement> measurements);
    string ProcessBlob(Measurement measurement);
    List<string> GetHeader(Measurement measurement);
}
