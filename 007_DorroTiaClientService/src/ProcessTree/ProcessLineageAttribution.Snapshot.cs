/*
 * The ETW process event types: start, stop, and rundown bounds.
 */
namespace DorroTia.Client.Service.ProcessTree;

public enum EtwProcessEventType
{
    Start,
    Stop,
    RundownBegin,
    RundownEnd
}
