/*
 * Stores and reads objects in DotNetty channel attributes, above all the IoSession bound to each
 * channel under one key made in the static constructor, and formats a channel's remote address.
 */
using DotNetty.Common.Utilities;
using DotNetty.Transport.Channels;

namespace HybirdFrameworkDriver.Session;

public static class ChannelUtils
{
	private static readonly AttributeKey<IoSession> SessionKey;

	public static void AddChannelSession(IChannel channel, IoSession session)
	{
		AddAttr(channel, SessionKey, session);
	}

	public static void AddAttr<T>(IChannel channel, AttributeKey<T> key, T t) where T : class
	{
		channel.GetAttribute<T>(key).Set(t);
	}

	public static T? GetAttr<T>(IChannel channel, AttributeKey<T> key) where T : class
	{
		return channel.GetAttribute<T>(key).Get();
	}

	public static IoSession GetSessionBy(this IChannel channel)
	{
		return channel.GetAttribute<IoSession>(SessionKey).Get();
	}

	public static string GetIp(IChannel channel)
	{
		return channel.RemoteAddress.Serialize().ToString();
	}

	static ChannelUtils()
	{
		// ValueOf gives back the same key for the same name, so every session lookup reaches the
		// one attribute.
		SessionKey = AttributeKey<IoSession>.ValueOf("session");
	}
}
