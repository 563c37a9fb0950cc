/*
 * The result and state enums the domain types return and read.
 */
namespace Renvivo.Licensing.Domain;

/// <summary>The editions, in the order of <see cref="EditionCatalog.DisplayOrder"/>.</summary>
public enum Edition { Lite, Basic, Silver, Gold }

public enum LicenceVerifyResult { Valid, MalformedFile, UnknownKeyId, BadSignature, UnsupportedSchema }

public enum MunimGrantResult { Valid, MalformedFile, UnknownKeyId, BadSignature, WrongPurpose, BadTerms, WrongLicence, WrongMachine, TooLate }

public enum ResetTokenResult { Valid, MalformedFile, UnknownKeyId, BadSignature, WrongPurpose, WrongMachine, Expired }

public enum UpdateVerifyResult { Valid, Malformed, UnknownKeyId, BadSignature, UnsupportedSchema }

public enum EntitlementVerdict { Allowed, BuildTooNew }

public enum SupportState { Active, ExpiringSoon, Lapsed, LongLapsed }

public enum LadderStage { Full, Grace, NoEdits, Stopped }
