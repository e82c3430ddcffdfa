/*
 * Declares nine interfaces that share one void FNCMethod shape: a server connection, an input
 * XmlDocument, an event-args object and an output XmlDocument. They differ only in the type of the
 * third parameter, which ties each implementation to one event kind: activate, assign, close,
 * delegate, due, escalate, refuse, remind or vote. FNCMethod returns nothing, so any result must
 * be written into outDom or carried by side effects. The event-args types are abstract with
 * internal constructors, so implementers receive them but cannot create them outside this
 * assembly.
 */
using System.Xml;
using Aras.IOM;

namespace Aras.Workflow;

public interface IOnActivateServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnActivateEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnAssignServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnAssignEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnCloseServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnCloseEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnDelegateServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnDelegateEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnDueServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnDueEventArgs eventData,
        XmlDocument outDom);
}

/// <summary>
/// OnEscalateEventArgs derives from OnDelegateEventArgs, so escalate handlers also read
/// CurrentAssignment and NewAssignment.
/// </summary>
public interface IOnEscalateServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnEscalateEventArgs eventData,
        XmlDocument outDom);
}

/// <summary>
/// OnRefuseEventArgs derives from OnDelegateEventArgs, so refuse handlers see both assignments as
/// well.
/// </summary>
public interface IOnRefuseServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnRefuseEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnRemindServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnRemindEventArgs eventData,
        XmlDocument outDom);
}

public interface IOnVoteServerMethod
{
    void FNCMethod(
        IServerConnection innovatorObjectArg,
        XmlDocument inDom,
        OnVoteEventArgs eventData,
        XmlDocument outDom);
}
