/*
 * Keeps live IoSessions in a concurrent map under each session's Key, which starts as the channel
 * id and can be replaced with another key. UnregisterSession finds the session through the channel
 * attribute that RegisterSession sets, so registration has to come first. The class also sends a
 * message to every session and reads and writes each session's business map.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DotNetty.Transport.Channels;
using log4net;

namespace HybirdFrameworkDriver.Session;

public class SessionMgr
{
	private readonly ILog log = LogManager.GetLogger(typeof(SessionMgr));

	private readonly ConcurrentDictionary<string, IoSession> sessions = new ConcurrentDictionary<string, IoSession>();

	public ConcurrentDictionary<string, object>? BusinessMap { get; set; }

	public IoSession? GetSession(string key)
	{
		if (sessions.ContainsKey(key))
		{
			sessions.TryGetValue(key, out IoSession? ioSession);
			return ioSession;
		}

		return null;
	}

	public List<IoSession> GetSessionList()
	{
		return sessions.Values.ToList();
	}

	public void RegisterSession(IChannel channel, IoSession ioSession)
	{
		string? key = ioSession.Key;
		if (key != null)
		{
			// Removes the entry under the old key so the session is not listed twice once it is
			// keyed by the channel id.
			sessions.Remove(key, out _);
		}

		ChannelUtils.AddChannelSession(channel, ioSession);
		ioSession.Key = channel.Id.ToString();
		sessions.AddOrUpdate(channel.Id.ToString(), ioSession, (_, _) => ioSession);
	}

	public void ChangeSessionKey(IoSession ioSession, string newKey)
	{
		string? key = ioSession.Key;
		if (key != null)
		{
			sessions.Remove(key, out _);
		}

		ioSession.Key = newKey;
		// AddOrUpdate replaces any session already stored under newKey; that session leaves the
		// map but is not closed.
		sessions.AddOrUpdate(newKey, ioSession, (_, _) => ioSession);
	}

	public void UnregisterSession(IChannel channel)
	{
		IoSession session = channel.GetSessionBy();
		sessions.Remove(session.Key!, out _);
		session.Close();
	}

	public void Broadcast(object buffer)
	{
		foreach (IoSession value in sessions.Values)
		{
			value.Send(buffer);
		}
	}

	public object? GetAttr(IoSession session, string key)
	{
		session.BusinessMap.TryGetValue(key, out object? value);
		return value;
	}

	public void SetAttr(IoSession session, string key, object obj)
	{
		// TryAdd keeps the first value stored for a key, so a second SetAttr with the same key
		// changes nothing.
		session.BusinessMap.TryAdd(key, obj);
	}

	public object GetAttrByKey(string? key, string mapKey)
	{
		if (!string.IsNullOrEmpty(key))
		{
			sessions.TryGetValue(key, out IoSession? ioSession);
			if (ioSession != null)
			{
				ioSession.BusinessMap.TryGetValue(mapKey, out var value);
				if (value != null)
				{
					// The stored value must be a boxed int; 0 comes back when the key is empty or
					// unknown or the map entry is missing or null.
					return (int)value;
				}
			}
		}

		return 0;
	}
}
