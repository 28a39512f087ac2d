using OpenIPTV.Core.Models;

namespace OpenIPTV.Core.Services;
