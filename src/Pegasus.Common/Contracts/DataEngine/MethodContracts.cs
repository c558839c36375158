/*
 * Defines the messages the data engine exchanges about chemometric, custom, protein and kinetics
 * methods, dyes, microarrays and colorimetrics standard data. Each command is a get-only interface
 * paired with a class that adds setters, so a message can be built or deserialized as the class
 * and handled through the interface. InProcessBus.Dispatch delivers a message to the handlers of
 * every subscribed type it is an instance of, whether interface or class. Each command and each
 * event class carries a CorrelationId. The event interfaces are empty, so only the event classes
 * define the published fields.
 */
using System;
using System.Collections.Generic;
using Pegasus.Common.Constants;
using Pegasus.Common.Contracts.Instrument.TransferObjects;

namespace Pegasus.Common.Contracts.DataEngine
{
    /// <summary>
    /// Carries the whole ChemometricMethodData with no separate id, unlike the delete command,
    /// which names its target by MethodId alone.
    /// </summary>
    public interface IAddOrUpdateChemometricMethodCommand
    {
        Guid CorrelationId { get; }
        ChemometricMethodData Method { get; }
    }

    public class AddOrUpdateChemometricMethodCommand : IAddOrUpdateChemometricMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public ChemometricMethodData Method { get; set; }
    }

    /// <summary>
    /// The query holds nothing but CorrelationId, so it gives a handler no filter; its answer,
    /// ChemometricMethodQueryEvent, carries a list of methods.
    /// </summary>
    public interface IChemometricMethodQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class ChemometricMethodQueryCommand : IChemometricMethodQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// A Guid property that the sender leaves unset stays Guid.Empty, so a delete built without
    /// MethodId names the empty id.
    /// </summary>
    public interface IDeleteChemometricMethodCommand
    {
        Guid CorrelationId { get; }
        Guid MethodId { get; }
    }

    public class DeleteChemometricMethodCommand : IDeleteChemometricMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IAddOrUpdateCustomMethodCommand
    {
        Guid CorrelationId { get; }
        CustomMethodData Method { get; }
    }

    public class AddOrUpdateCustomMethodCommand : IAddOrUpdateCustomMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public CustomMethodData Method { get; set; }
    }

    public interface ICustomMethodQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class CustomMethodQueryCommand : ICustomMethodQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    public interface IDeleteCustomMethodCommand
    {
        Guid CorrelationId { get; }
        Guid MethodId { get; }
    }

    public class DeleteCustomMethodCommand : IDeleteCustomMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    /// <summary>
    /// Handle accepts the bare line "ProteinMethodQueryCommand" with no JSON and reads it from
    /// "{}", so CorrelationId, its only field, is left unset.
    /// </summary>
    public interface IProteinMethodQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class ProteinMethodQueryCommand : IProteinMethodQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    public interface IAddOrUpdateProteinMethodCommand
    {
        Guid CorrelationId { get; }
        ProteinMethodData Method { get; }
    }

    public class AddOrUpdateProteinMethodCommand : IAddOrUpdateProteinMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public ProteinMethodData Method { get; set; }
    }

    public interface IDeleteProteinMethodCommand
    {
        Guid CorrelationId { get; }
        Guid MethodId { get; }
    }

    public class DeleteProteinMethodCommand : IDeleteProteinMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IDyeQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class DyeQueryCommand : IDyeQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    public interface IAddOrUpdateDyeCommand
    {
        Guid CorrelationId { get; }
        DyeData Dye { get; }
    }

    public class AddOrUpdateDyeCommand : IAddOrUpdateDyeCommand
    {
        public Guid CorrelationId { get; set; }
        public DyeData Dye { get; set; }
    }

    /// <summary>
    /// Names the dye by Id rather than MethodId, as the method deletes do; AddOrUpdateDyeEvent
    /// likewise reports Id.
    /// </summary>
    public interface IDeleteDyeCommand
    {
        Guid CorrelationId { get; }
        Guid Id { get; }
    }

    public class DeleteDyeCommand : IDeleteDyeCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid Id { get; set; }
    }

    public interface IMicroArrayQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class MicroArrayQueryCommand : IMicroArrayQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// The property is spelled microarrayData, in lower case, both here and in the class. An
    /// implicit implementation must keep that exact name, so renaming one side alone breaks the
    /// build.
    /// </summary>
    public interface IAddOrUpdateMicroArrayCommand
    {
        Guid CorrelationId { get; }
        MicroArrayData microarrayData { get; }
    }

    public class AddOrUpdateMicroArrayCommand : IAddOrUpdateMicroArrayCommand
    {
        public Guid CorrelationId { get; set; }
        public MicroArrayData microarrayData { get; set; }
    }

    public interface IDeleteMicroArrayCommand
    {
        Guid CorrelationId { get; }
        Guid MicroArrayId { get; }
    }

    public class DeleteMicroArrayCommand : IDeleteMicroArrayCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MicroArrayId { get; set; }
    }

    public interface IKineticsMethodQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class KineticsMethodQueryCommand : IKineticsMethodQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    public interface IAddOrUpdateKineticsMethodCommand
    {
        Guid CorrelationId { get; }
        KineticsMethodData Method { get; }
    }

    public class AddOrUpdateKineticsMethodCommand : IAddOrUpdateKineticsMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public KineticsMethodData Method { get; set; }
    }

    public interface IDeleteKineticsMethodCommand
    {
        Guid CorrelationId { get; }
        Guid MethodId { get; }
    }

    public class DeleteKineticsMethodCommand : IDeleteKineticsMethodCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IColorimetricsStandardDataQueryCommand
    {
        Guid CorrelationId { get; }
    }

    public class ColorimetricsStandardDataQueryCommand : IColorimetricsStandardDataQueryCommand
    {
        public Guid CorrelationId { get; set; }
    }

    /// <summary>
    /// The only add-or-update command here that carries a separate id, StandardDataId, beside its
    /// payload.
    /// </summary>
    public interface IAddOrUpdateColorimetricsStandardDataCommand
    {
        Guid CorrelationId { get; }
        Guid StandardDataId { get; }
        ColorimetricsStandardData StandardData { get; }
    }

    public class AddOrUpdateColorimetricsStandardDataCommand : IAddOrUpdateColorimetricsStandardDataCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid StandardDataId { get; set; }
        public ColorimetricsStandardData StandardData { get; set; }
    }

    public interface IDeleteColorimetricsStandardDataCommand
    {
        Guid CorrelationId { get; }
        Guid StandardDataId { get; }
    }

    public class DeleteColorimetricsStandardDataCommand : IDeleteColorimetricsStandardDataCommand
    {
        public Guid CorrelationId { get; set; }
        public Guid StandardDataId { get; set; }
    }

    /// <summary>
    /// The only command here that names experiments, ExperimentId and StandardExperimentId. It also
    /// carries a UserName and a string-to-string AdditionalInfo map, which stays null unless the
    /// sender sets it.
    /// </summary>
    public interface IColorimetricsStandardExperimentSetupCommand
    {
        Guid CorrelationId { get; }
        Dictionary<string, string> AdditionalInfo { get; }
        Guid ExperimentId { get; }
        Guid StandardExperimentId { get; }
        string UserName { get; }
    }

    public class ColorimetricsStandardExperimentSetupCommand : IColorimetricsStandardExperimentSetupCommand
    {
        public Guid CorrelationId { get; set; }
        public Dictionary<string, string> AdditionalInfo { get; set; }
        public Guid ExperimentId { get; set; }
        public Guid StandardExperimentId { get; set; }
        public string UserName { get; set; }
    }

    public interface IChemometricMethodQueryEvent
    {
    }

    /// <summary>
    /// IsSucceeded starts true, so an event built without touching it reports success. ErrorInfo
    /// and Methods stay null until assigned, and a null Methods is not an empty list.
    /// </summary>
    public class ChemometricMethodQueryEvent : IChemometricMethodQueryEvent
    {
        public Guid CorrelationId { get; set; }
        public List<ChemometricMethodData> Methods { get; set; }
        public bool IsSucceeded { get; set; } = true;
        public ErrorInfo ErrorInfo { get; set; }
    }

    public interface ICustomMethodQueryEvent
    {
    }

    /// <summary>
    /// Unlike the chemometric, protein, dye and microarray query answers, this one carries no
    /// IsSucceeded flag; neither do KineticsMethodQueryEvent and
    /// ColorimetricsStandardDataQueryEvent.
    /// </summary>
    public class CustomMethodQueryEvent : ICustomMethodQueryEvent
    {
        public Guid CorrelationId { get; set; }
        public List<CustomMethodData> Methods { get; set; }
    }

    public interface IAddOrUpdateCustomMethodEvent
    {
    }

    public class AddOrUpdateCustomMethodEvent : IAddOrUpdateCustomMethodEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IProteinMethodQueryResponseEvent
    {
    }

    /// <summary>
    /// IsReloadAfterDeleting defaults to false. The dye and microarray query answers carry the same
    /// two flags with the same defaults.
    /// </summary>
    public class ProteinMethodQueryResponseEvent : IProteinMethodQueryResponseEvent
    {
        public Guid CorrelationId { get; set; }
        public List<ProteinMethodData> Methods { get; set; }
        public bool IsSucceeded { get; set; } = true;
        public bool IsReloadAfterDeleting { get; set; }
    }

    public interface IAddOrUpdateProteinMethodEvent
    {
    }

    public class AddOrUpdateProteinMethodEvent : IAddOrUpdateProteinMethodEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IDyeQueryResponseEvent
    {
    }

    /// <summary>
    /// InProcessBus.Publish names the output line after the static type T. Published as this class,
    /// the line starts with "DyeQueryResponseEvent" followed by its JSON; published as the empty
    /// interface, it would start with "IDyeQueryResponseEvent".
    /// </summary>
    public class DyeQueryResponseEvent : IDyeQueryResponseEvent
    {
        public Guid CorrelationId { get; set; }
        public List<DyeData> Dyes { get; set; }
        public bool IsSucceeded { get; set; } = true;
        public bool IsReloadAfterDeleting { get; set; }
    }

    public interface IAddOrUpdateDyeEvent
    {
    }

    public class AddOrUpdateDyeEvent : IAddOrUpdateDyeEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid Id { get; set; }
    }

    public interface IMicroArrayQueryResponseEvent
    {
    }

    public class MicroArrayQueryResponseEvent : IMicroArrayQueryResponseEvent
    {
        public Guid CorrelationId { get; set; }
        public List<MicroArrayData> MicroArraies { get; set; }
        public bool IsSucceeded { get; set; } = true;
        public bool IsReloadAfterDeleting { get; set; }
    }

    public interface IAddOrUpdateMicroArrayEvent
    {
    }

    /// <summary>
    /// Carries only CorrelationId. The other add-or-update events here return MethodId, Id or
    /// StandardDataId, but this one reports no id for what was stored.
    /// </summary>
    public class AddOrUpdateMicroArrayEvent : IAddOrUpdateMicroArrayEvent
    {
        public Guid CorrelationId { get; set; }
    }

    public interface IKineticsMethodQueryEvent
    {
    }

    public class KineticsMethodQueryEvent : IKineticsMethodQueryEvent
    {
        public Guid CorrelationId { get; set; }
        public List<KineticsMethodData> Methods { get; set; }
    }

    public interface IAddOrUpdateKineticsMethodEvent
    {
    }

    public class AddOrUpdateKineticsMethodEvent : IAddOrUpdateKineticsMethodEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid MethodId { get; set; }
    }

    public interface IColorimetricsStandardDataQueryEvent
    {
    }

    public class ColorimetricsStandardDataQueryEvent : IColorimetricsStandardDataQueryEvent
    {
        public Guid CorrelationId { get; set; }
        public List<ColorimetricsStandardData> StandardDatas { get; set; }
    }

    public interface IAddOrUpdateColorimetricsStandardDataEvent
    {
    }

    public class AddOrUpdateColorimetricsStandardDataEvent : IAddOrUpdateColorimetricsStandardDataEvent
    {
        public Guid CorrelationId { get; set; }
        public Guid StandardDataId { get; set; }
    }

    public interface IColorimetricsStandardExperimentSetupResultEvent
    {
    }

    /// <summary>
    /// IsSucceeded has no initializer here, so it defaults to false, unlike the query answers,
    /// which start true. A failure is described by the ErrorMessage string rather than an
    /// ErrorInfo, and the measurements come back as MeasurementTO objects in StandardMeasurments.
    /// </summary>
    public class ColorimetricsStandardExperimentSetupResultEvent : IColorimetricsStandardExperimentSetupResultEvent
    {
        public Guid CorrelationId { get; set; }
        public bool IsSucceeded { get; set; }
        public List<MeasurementTO> StandardMeasurments { get; set; }
        public string ErrorMessage { get; set; }
    }
}
