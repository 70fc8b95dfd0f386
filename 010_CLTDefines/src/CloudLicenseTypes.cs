/*
 * License status codes and license type codes as plain integer enums.
 */
namespace CLT.Defines;

/// <summary>
/// Statuses run 0 through 8 with no gaps, and Unknown is the default zero value.
/// </summary>
public enum LicenseStatusType {
	Unknown = 0,
	ActiveTrial = 1,
	ActivePaid = 2,
	AutoRenew = 3,
	Cancelled = 4,
	reserved_SAS_Error = 5,
	Grace = 6,
	Expired = 7,
	Disabled = 8,
}

/// <summary>
/// From 0x10 up each type is a single bit, but 5 equals 1 OR 4, so ENHANCED_TRIALWARE overlaps
/// CLASSIC_TRIALWARE and SESD.
/// </summary>
public enum LicenseType {
	Invalid = 0,
	CLASSIC_TRIALWARE = 1,
	RETAIL = 2,
	SESD = 4,
	ENHANCED_TRIALWARE = 5,
	TRY_DIE = 0x10,
	BETA = 0x100,
	SOS = 0x200,
	PREPAID_OEM = 0x400,
	LIMITED_OEM = 0x1000,
	CONFIGURE_TO_ORDER = 0x2000,
	OPT_OUT_TRIALWARE = 0x4000,
	PROVISIONAL = 0x10000,
	FREEMIUM = 0x20000,
	EMPLOYEE_BENEFITS = 0x80000,
	AWARD_ONLY = 0x100000,
	PARTNER_REFERRAL = 0x200000,
	BREACH = 0x400000,
	PARTNER_MANAGED_RETAIL = 0x800000,
	TRANSITION = 0x1000000,
	GLOBALLY_UNMANAGED = 0x2000000,
	LeapSite = 0x4000000
}
