/*
 * Contract for loading and saving campaign progress, leaving storage to implementers.
 */
namespace ReactorMaintenance.Godot.Data;

public interface ICampaignProgressStore
{
	CampaignProgress Load();
	void Save(CampaignProgress progress);
}
