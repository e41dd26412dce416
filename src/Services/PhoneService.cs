/*
 * Thin service that forwards the current-GPS request to the injected PhoneStore and returns its
 * location.
 */
using TraceTrainerNet8.Models;
using TraceTrainerNet8.Stores;

namespace TraceTrainerNet8.Services;
public class PhoneService {
  private readonly PhoneStore _phoneStore;
  
  public PhoneService(PhoneStore phoneStore){
    _phoneStore = phoneStore;
  }

  public async Task<SimpleLocation> GetCurrentGPS(){
    return await _phoneStore.GetCurrentGPS();
  }
}
