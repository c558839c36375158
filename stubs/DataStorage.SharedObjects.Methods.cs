// Stand-in for DataStorage.SharedObjects (temporary part): the method parameter objects.
using System;

namespace DataStorage.SharedObjects
{
    public class ChemometricMethodParametersInfo
    {
        public Guid MethodGroupDataId { get; set; }
    }

    public class CustomMethodParametersInfo
    {
        public Guid MethodGroupDataId { get; set; }
    }
}
