namespace DorroTia.Client.Service.Traffic;internal readonly record struct PreparedReplicationOriginal(byte[] LabelledDatagram,NativePacketIdentity Identity,CopyPlan Plan);
