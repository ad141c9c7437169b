namespace Allalin.Providers;

/// <summary>
/// How an <see cref="S3FileRepository"/> moves large objects: where a stream
/// switches from a single PUT to a multipart session, which part size that
/// session uses, how much one download buffers at a time, and how many parts
/// go up at once.
/// </summary>
public sealed class S3TransferOptions
{
	/// <summary>The smallest part S3 accepts (5 MiB).</summary>
	/// <remarks>
	/// No non-trailing part may be smaller than this; only the final part of a
	/// session may be shorter.
	/// </remarks>
	public const long MinimumPartSizeBytes = 5L * 1024 * 1024;

	/// <summary>The largest part S3 accepts (5 GiB).</summary>
	public const long MaximumPartSizeBytes = 5L * 1024 * 1024 * 1024;

	/// <summary>
	/// The stream length at or below which an upload is a single PUT rather than a
	/// multipart session: 8 MiB.
	/// </summary>
	public const long DefaultMultipartThresholdBytes = 8L * 1024 * 1024;

	/// <summary>
	/// How much one download buffers at a time: 256 KiB.
	/// </summary>
	public const int DefaultDownloadBufferBytes = 262_144;

	/// <summary>The part size a multipart session starts from when none is fixed: 8 MiB.</summary>
	public const long DefaultSessionPartSizeBytes = 8L * 1024 * 1024;

	/// <summary>The most parts one multipart session may have (S3's own limit).</summary>
	public const int MaximumParts = 10_000;

	/// <summary>
	/// The most parts a multipart session keeps in flight once the options do not
	/// say otherwise (four).
	/// </summary>
	public const int DefaultMaxParallelUploads = 4;

	/// <summary>
	/// The ceiling on <see cref="MaxParallelUploads"/>.
	/// </summary>
	public const int MaximumParallelUploads = 64;

	/// <summary>
	/// The default transfer options: an 8 MiB multipart threshold, a part size
	/// scaled to the object, a 256 KiB download buffer and four parallel uploads.
	/// </summary>
	public static readonly S3TransferOptions Default =
		new(DefaultMultipartThresholdBytes, partSizeBytes: null,
			DefaultDownloadBufferBytes, DefaultMaxParallelUploads);

	/// <summary>
	/// Private, so every instance other than Default passes through the range checks in Create.
	/// </summary>
	private S3TransferOptions(
		long multipartThresholdBytes, long? partSizeBytes,
		int downloadBufferBytes, int maxParallelUploads)
	{
		MultipartThresholdBytes = multipartThresholdBytes;
		PartSizeBytes = partSizeBytes;
		DownloadBufferBytes = downloadBufferBytes;
		MaxParallelUploads = maxParallelUploads;
	}

	/// <summary>
	/// The stream length at or below which the transfer is a single PUT.
	/// </summary>
	public long MultipartThresholdBytes { get; }

	/// <summary>
	/// A fixed multipart part size, between <see cref="MinimumPartSizeBytes"/>
	/// and <see cref="MaximumPartSizeBytes"/>, or <see langword="null"/> to
	/// scale the part size to the object.
	/// </summary>
	public long? PartSizeBytes { get; }

	/// <summary>
	/// The read buffer a download uses.
	/// </summary>
	public int DownloadBufferBytes { get; }

	/// <summary>
	/// How many parts one multipart session keeps in flight at once.
	/// </summary>
	public int MaxParallelUploads { get; }

	/// <summary>
	/// The part size a multipart session uses for a stream of
	/// <paramref name="length"/> bytes, starting from <see cref="PartSizeBytes"/>
	/// or, when none is fixed, <see cref="DefaultSessionPartSizeBytes"/>, within
	/// S3's part size and part count limits.
	/// </summary>
	/// <param name="length">The stream's length in bytes.</param>
	public long SessionPartSizeFor(long length) =>
		UploadSessionParts.ChoosePartSize(
			length, PartSizeBytes ?? DefaultSessionPartSizeBytes, MinimumPartSizeBytes,
			MaximumPartSizeBytes, MaximumParts);

	/// <summary>
	/// Builds options from the S3-named overrides; <see langword="null"/> keeps
	/// the matching default.
	/// </summary>
	public static S3TransferOptions Create(
		long? multipartThresholdBytes = null, long? partSizeBytes = null, int? downloadBufferBytes = null,
		int? maxParallelUploads = null)
	{
		// The check runs after the default is applied, so null never reaches it. Zero or a
		// negative threshold throws rather than being read as "always multipart".
		var threshold = multipartThresholdBytes ?? DefaultMultipartThresholdBytes;
		if (threshold <= 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(multipartThresholdBytes), threshold,
				$"The multipart threshold must be positive; pass null for the default.");
		}
		// Only a fixed size is range-checked. Null stays null, and SessionPartSizeFor then picks a
		// size per stream. For example, 5,242,880 bytes passes and 5,242,879 throws.
		if (partSizeBytes is { } part &&
			(part < MinimumPartSizeBytes || part > MaximumPartSizeBytes))
		{
			throw new ArgumentOutOfRangeException(
				nameof(partSizeBytes), part,
				$"An S3 part must be between {MinimumPartSizeBytes} and {MaximumPartSizeBytes} bytes; " +
				$"pass null to let the SDK scale the part size to the object.");
		}
		// A zero or negative buffer would leave a download nothing to read into, so it throws here
		// rather than at transfer time.
		var buffer = downloadBufferBytes ?? DefaultDownloadBufferBytes;
		if (buffer <= 0)
		{
			throw new ArgumentOutOfRangeException(
				nameof(downloadBufferBytes), buffer,
				$"The download buffer must be positive; pass null for the default.");
		}
		// Both bounds are inclusive: 1 and 64 pass, while 0 and 65 throw.
		var parallel = maxParallelUploads ?? DefaultMaxParallelUploads;
		if (parallel is < 1 or > MaximumParallelUploads)
		{
			throw new ArgumentOutOfRangeException(
				nameof(maxParallelUploads), parallel,
				$"Between 1 and {MaximumParallelUploads} parts may go up at once; pass null for the default.");
		}
		// The part size is passed through as given, not defaulted, because a null PartSizeBytes is
		// what tells SessionPartSizeFor to scale.
		return new S3TransferOptions(threshold, partSizeBytes, buffer, parallel);
	}

	/// <summary>
	/// A null part size prints as a phrase, so a log line can tell a scaled size from a fixed one.
	/// </summary>
	public override string ToString() =>
		$"S3TransferOptions {{ MultipartThresholdBytes = {MultipartThresholdBytes}, " +
		$"PartSizeBytes = {PartSizeBytes?.ToString() ?? "(scaled to the object)"}, " +
		$"DownloadBufferBytes = {DownloadBufferBytes}, " +
		$"MaxParallelUploads = {MaxParallelUploads} }}";
}
