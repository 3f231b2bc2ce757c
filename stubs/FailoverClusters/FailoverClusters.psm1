# Stand-in for the FailoverClusters module of a Windows Server failover cluster:
# this machine is the cluster's one node.
function Get-ClusterNode {
    [Environment]::MachineName
}
