using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Allalin.Core;

namespace Allalin.UI;

/// <summary>Creates and revokes share links on opened connections.</summary>
/// <remarks>
/// A share link is a capability held out of band, so this class never writes the URL or the
/// credential beneath it to the log. Which connections the interface offers the action for decides
/// nothing here about authority: creating a link still requires <c>CapabilityFlag.ShareLinks</c> on
/// the opened connection, and a provider without the capability reports it as unsupported rather
/// than attempting the request. The interface uses <see cref="IsOfferedFor"/> to show or hide the
/// action; it is a convenience, not a gate.
/// </remarks>
public sealed class ShareLinks
{
	/// <summary>
	/// This is shared by every instance and keyed only by provider type, so one probe per type
	/// serves the whole process for as long as it runs.
	/// </summary>
	private static readonly ConcurrentDictionary<ProviderType, bool> Offered = new();

	private readonly ConnectionProviderFactory _providerFactory;
	private readonly ILogger<ShareLinks> _logger;

	/// <summary>Uses the given provider factory and logger.</summary>
	public ShareLinks(ConnectionProviderFactory providerFactory, ILogger<ShareLinks> logger)
	{
		ArgumentNullException.ThrowIfNull(providerFactory);
		ArgumentNullException.ThrowIfNull(logger);
		_providerFactory = providerFactory;
		_logger = logger;
	}

	/// <summary>The text shown when a connection's provider cannot create share links.</summary>
	public static string UnsupportedText(string providerName)
		=> Localization.Localized.Format(
			"{0} connections cannot create share links. Share links are available for S3-compatible, Azure Blob and Google Cloud Storage connections.",
			providerName);

	/// <summary>The text shown when a local file is offered for sharing.</summary>
	public static string LocalFileText
		=> Localization.Localized.Of(
			"A file on this computer cannot be shared by link.");

	/// <summary>The text shown for an unexpected failure while creating a link.</summary>
	public static string UnexpectedFailureText
		=> Localization.Localized.Of(
			"Allalin could not create a share link for this file. The details have been written to the log.");

	/// <summary>Whether the interface should offer share-link actions for a connection.</summary>
	/// <remarks>
	/// The probe creates an unconnected provider instance, asks it whether it supports share links
	/// and disposes it. The result is memoized per provider type.
	/// </remarks>
	public static bool IsOfferedFor(ActiveConnection connection)
	{
		// Local connections are ruled out before any probe, so they never create a provider
		// instance and never add an entry to the cache.
		if (connection is null || connection.IsLocal)
		{
			return false;
		}

		// GetOrAdd may call the probe more than once for the same type when threads race, so the
		// probe has to stay free of side effects.
		return Offered.GetOrAdd(connection.ProviderType, ProviderSupportsLinks);

		static bool ProviderSupportsLinks(ProviderType type)
		{
			var provider = ProviderModules.CreateFor(type);
			// A type with no provider module is cached as not offered.
			if (provider is null)
			{
				return false;
			}

			try
			{
				return provider.SupportsCapability(CapabilityFlag.ShareLinks);
			}
			finally
			{
				// The probe is synchronous, so disposal blocks here. It runs even when the
				// capability check throws, and that exception then reaches the caller.
				provider.DisposeAsync().AsTask().GetAwaiter().GetResult();
			}
		}
	}

	/// <summary>Creates a share link for a file on a remote connection.</summary>
	/// <remarks>
	/// The requested lifetime is checked by <see cref="ShareLinkLifetime"/> before anything is
	/// opened, so an out-of-range request fails without credentials ever being used. Failures are
	/// returned as the <see cref="ErrorReason"/> carried by <see cref="ShareLinkResult"/> and logged
	/// without the returned URL.
	/// </remarks>
	public async Task<ShareLinkResult> CreateAsync(
		ActiveConnection connection,
		string path,
		TimeSpan lifetime,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(connection);
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		// The lifetime is checked before the local and offered tests, so a bad lifetime throws
		// even for a connection that would be refused anyway.
		ShareLinkLifetime.ThrowIfNotAllowed(lifetime);

		if (connection.IsLocal)
		{
			return ShareLinkResult.Failed(ErrorReason.Unknown, LocalFileText);
		}

		// This is only the cached hint; the opened provider is asked again below, and that answer
		// is the one that decides.
		if (!IsOfferedFor(connection))
		{
			return ShareLinkResult.Failed(
				ErrorReason.Unknown,
				UnsupportedText(ConnectionProviderLabel(connection.ProviderType)));
		}

		try
		{
			var opened = await _providerFactory.ConnectAsync(connection, cancellationToken);
			try
			{
				if (!opened.Provider.SupportsCapability(CapabilityFlag.ShareLinks))
				{
					return ShareLinkResult.Failed(
						ErrorReason.Unknown,
						UnsupportedText(ConnectionProviderLabel(connection.ProviderType)));
				}

				var result = await opened.Provider.CreateShareLinkAsync(path, lifetime, cancellationToken);
				if (result.IsSuccess)
				{
					_logger.LogInformation(
						"Created a share link on connection {ConnectionId}, valid until {ExpiresAt:o}",
						connection.ConnectionId,
						result.ExpiresAt);
				}
				else
				{
					_logger.LogInformation(
						"A share link on connection {ConnectionId} was refused ({Reason})",
						connection.ConnectionId,
						result.Reason);
				}

				return result;
			}
			finally
			{
				// If ConnectAsync throws, control never reaches this try block, so this test only
				// matters if it could return null.
				if (opened != null)
				{
					await opened.DisposeAsync();
				}
			}
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			throw;
		}
		catch (ProviderUnavailableException ex)
		{
			_logger.LogWarning(
				"Could not open connection {ConnectionId} to create a share link ({ExceptionType})",
				connection.ConnectionId,
				ex.GetType().Name);
			// The provider's own message is handed to the user here, unlike the general case,
			// which shows fixed text.
			return ShareLinkResult.Failed(ErrorReason.Unknown, ex.Message);
		}
		catch (NotSupportedException)
		{
			return ShareLinkResult.Failed(
				ErrorReason.Unknown,
				UnsupportedText(ConnectionProviderLabel(connection.ProviderType)));
		}
		catch (Exception ex)
		{
			// Only the exception type is logged, so no URL, credential or message text from the
			// provider reaches the log.
			_logger.LogError(
				"Creating a share link on connection {ConnectionId} failed ({ExceptionType})",
				connection.ConnectionId,
				ex.GetType().Name);
			return ShareLinkResult.Failed(ErrorReason.Unknown, UnexpectedFailureText);
		}
	}

	internal static string ConnectionProviderLabel(ProviderType providerType)
		=> ConnectionFieldCatalog.DisplayNameFor(providerType);
}
