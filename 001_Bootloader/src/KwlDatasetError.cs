/*
 * Result codes for dataset operations: success, serial error, missing dataset, unknown.
 */
using TALTEDEX.Interface;

namespace KwlInbetriebnahme.Generic
{
	public enum KwlDatasetError_e
	{
		ERROR_NONE,
		ERROR_SERIAL,
		ERROR_DATASET_NOT_FOUND,
		ERROR_UNKNOWN,
	}
}
