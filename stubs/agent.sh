#!/bin/sh
# Stand-in agent for the example: answers from its prompt, and reads each file the prompt's "Files:" line names.
model=default
if [ "$1" = "--model" ]; then
    model=$2
    shift 2
fi
words=$(printf '%s\n' "$1" | head -n 1)
files=$(printf '%s\n' "$1" | sed -n 's/^Files: //p' | tr ',' '\n')

printf '%s\n' "$files" | while read -r file; do
    [ -n "$file" ] || continue
    echo "{\"kind\":\"toolStarted\",\"toolName\":\"read\",\"toolInput\":\"$file\"}"
    if [ -f "$file" ]; then
        echo "{\"kind\":\"toolFinished\",\"toolName\":\"read\",\"text\":\"$(wc -c < "$file") bytes\"}"
    else
        echo "{\"kind\":\"toolFinished\",\"toolName\":\"read\",\"isToolError\":true,\"text\":\"No such file.\"}"
    fi
done

echo "You wrote \"$words\": $(printf '%s' "$words" | wc -w) words, $(printf '%s' "$words" | wc -c) characters."
sleep 1
echo "This answer comes from the stand-in agent, model *$model*."
