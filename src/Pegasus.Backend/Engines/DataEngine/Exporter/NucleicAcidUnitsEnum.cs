/*
 * Three nucleic acid unit choices with implicit values 0, 1 and 2.
 */
namespace Pegasus.Backend.Engines.DataEngine.Exporter;

public enum NucleicAcidUnitsEnum
{
    nguL,
    ugmL,
    uguL
}
