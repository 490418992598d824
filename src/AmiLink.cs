/*
 * One row of a node's `rpt lstats` table: the linked node, its peer address, the direction, how
 * long it has been connected and the connect state.
 */
namespace IaxTest;

public sealed record AmiLink(string Node, string Peer, string Direction, string Time, string State);
