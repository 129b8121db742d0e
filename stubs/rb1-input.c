/* Stand-in for the game's native controller library (rb1-input.dll), which drives real
 * controllers and can't be had here. It stands for one virtual controller whose state is the
 * text file named by the environment variable RB1_INPUT_STATE, read afresh at every call; the
 * controller is listed only while that file exists. Lines of the file:
 *   name TEXT          the controller's name
 *   button N           button N (0 to 63) is down
 *   axis N VALUE       axis N (0 to 5) stands at VALUE (-32768 to 32767)
 *   hat N MASK         hat N (0) points at MASK (1 up, 2 right, 4 down, 8 left)
 *   label TOKEN TEXT   the name BR_Label gives TOKEN, such as "label button:0 Green"
 * Build: gcc -shared -fPIC -o build/rb1-input.dll stubs/rb1-input.c */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DEVICE_ID "virtual-0"
#define BUTTONS 64
#define AXES 6
#define HATS 1

typedef struct {
    char id[128];
    char name[256];
    int buttons;
    int axes;
    int hats;
} BR_Device;

typedef struct {
    unsigned long long buttons;
    int axes[16];
    unsigned char hats[4];
    int axis_count;
    int hat_count;
} BR_State;

static FILE *open_state(const char *id)
{
    const char *path = getenv("RB1_INPUT_STATE");
    if (path == NULL || (id != NULL && strcmp(id, DEVICE_ID) != 0))
        return NULL;
    return fopen(path, "r");
}

int BR_List(BR_Device *devices, int capacity)
{
    char line[512];
    FILE *file = capacity > 0 ? open_state(NULL) : NULL;
    if (file == NULL)
        return 0;

    memset(devices, 0, sizeof *devices);
    strcpy(devices->id, DEVICE_ID);
    strcpy(devices->name, "Virtual Controller");
    devices->buttons = BUTTONS;
    devices->axes = AXES;
    devices->hats = HATS;
    while (fgets(line, sizeof line, file))
        sscanf(line, "name %255[^\n]", devices->name);
    fclose(file);
    return 1;
}

int BR_Read(const char *id, BR_State *state)
{
    char line[512];
    int index, value;
    FILE *file = open_state(id);
    if (file == NULL)
        return 0;

    memset(state, 0, sizeof *state);
    state->axis_count = AXES;
    state->hat_count = HATS;
    while (fgets(line, sizeof line, file)) {
        if (sscanf(line, "button %d", &index) == 1 && index >= 0 && index < BUTTONS)
            state->buttons |= 1ULL << index;
        else if (sscanf(line, "axis %d %d", &index, &value) == 2 && index >= 0 && index < AXES)
            state->axes[index] = value;
        else if (sscanf(line, "hat %d %d", &index, &value) == 2 && index >= 0 && index < HATS)
            state->hats[index] = (unsigned char)value;
    }
    fclose(file);
    return 1;
}

int BR_Label(const char *id, const char *token, char *out, int capacity)
{
    char line[512], name[256];
    int found = 0;
    size_t length = strlen(token);
    FILE *file = open_state(id);
    if (file == NULL)
        return 0;

    while (!found && fgets(line, sizeof line, file))
        found = strncmp(line, "label ", 6) == 0 && strncmp(line + 6, token, length) == 0 &&
                line[6 + length] == ' ' && sscanf(line + 6 + length, " %255[^\n]", name) == 1;
    fclose(file);
    if (found)
        snprintf(out, capacity, "%s", name);
    return found;
}
