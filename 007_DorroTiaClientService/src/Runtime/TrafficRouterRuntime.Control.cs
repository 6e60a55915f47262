/*
 * States and failure outcomes for admitting the flow attribution and socket authority components.
 */
namespace DorroTia.Client.Service.Runtime;

internal enum TrafficRouterReadinessComponent { FlowAttribution, SocketAuthority }
internal enum ReadinessState { Pending, PreReadyFailed, Admitted, PostAdmissionFault }
internal enum ReadinessFailureOutcome { Ignored, PreAdmissionFailure, PostAdmissionFault }
