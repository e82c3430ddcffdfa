/*
 * Mediator request carrying a config document, answered with ReplicationQueueParameters.
 */
using System.Xml;
using Aras.Mediator;

namespace Aras.Server.Replication;

internal sealed record GetQueueParameters(XmlDocument InDom) : IAction<ReplicationQueueParameters>;
