using DualLInkNet.Models;

namespace DualLInkNet.Services
{
    /// <summary>
    /// Service that provides aircraft profile information and settings
    /// </summary>
    public class AircraftProfileService
    {
        /// <summary>
        /// Keys are stored lower-case. The "default" entry must always exist, because lookups fall
        /// back to it.
        /// </summary>
        private readonly Dictionary<string, AircraftProfile> _profiles;
        
        /// <summary>
        /// Create a new aircraft profile service
        /// </summary>
        public AircraftProfileService()
        {
            // The default profile is added before any other method can run, so the fallbacks in
            // GetProfile cannot miss.
            _profiles = new Dictionary<string, AircraftProfile>();
            InitializeDefaultProfiles();
        }
        
        /// <summary>
        /// Initialize default aircraft profiles
        /// </summary>
        private void InitializeDefaultProfiles()
        {
            // Default profile for any aircraft
            var defaultProfile = new AircraftProfile
            {
                Name = "Default",
                SimConnectName = "Generic Aircraft",
                Description = "Default profile for all aircraft",
                DefaultSmoothingStrength = 0.5,
                RequiresSpecialHandling = false
            };
            
            // Register profiles
            _profiles["default"] = defaultProfile;
        }
        
        /// <summary>
        /// Register a new aircraft profile
        /// </summary>
        public void RegisterProfile(string key, AircraftProfile profile)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentException("Profile key cannot be empty", nameof(key));
                
            // Re-registering a key, in any case, replaces the earlier profile. Registering
            // "default" replaces the fallback.
            _profiles[key.ToLower()] = profile;
        }
        
        /// <summary>
        /// Get a profile for a specific aircraft type
        /// </summary>
        public AircraftProfile GetProfile(string key)
        {
            // A null or empty key yields the default profile rather than throwing.
            if (string.IsNullOrEmpty(key))
                return _profiles["default"];
                
            // The lookup is case-insensitive because keys are lowered on both register and get. An
            // unknown key falls back to default.
            return _profiles.TryGetValue(key.ToLower(), out var profile) 
                ? profile 
                : _profiles["default"];
        }
        
        /// <summary>
        /// Get all available profiles
        /// </summary>
        public IEnumerable<AircraftProfile> GetAllProfiles()
        {
            // Returns a live view of the dictionary, so later registrations show up in it.
            return _profiles.Values;
        }
    }
} 
